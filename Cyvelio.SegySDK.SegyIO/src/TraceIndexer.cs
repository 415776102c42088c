/*
 * Construction only creates a SegyTraceHeader, which reads the revision bytes through the reader;
 * nothing is stored.
 */
using Cyvelio.SegySDK.SegyIO;
using Cyvelio.SegySDK.FileIO;

namespace Cyvelio.SegySDK.SegyIO
{
    public class TraceIndexer
    {        
        public TraceIndexer(FileReader reader)
        {        
            var traceHeader = new SegyTraceHeader(reader);            
        }        
    }
}
