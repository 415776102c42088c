using Cyvelio.GroundModel.Core.Services;
using Microsoft.Extensions.Logging;

namespace Cyvelio
{
    // Singleton class that loads a segy file from wither VDS or disk and exposes various methods for accessing sample values.
    // This class can load a VDS from cloud storage, or from disk. It can also load a segy file from disk.
    // The singleton is a variable in the geomodel class named FileLoader, created after connection method is decided 
    // Access in the geomodel class method must be done within a lock scecoping clause for multi-threaded handling of singleton
    public partial class SEGYLoaderHelper
    {
        /// <summary>
        /// All header and sample reads in this helper go through this loader.
        /// </summary>
        private SegyInterop.SegyLoader loader;           // The segy VDS data loader.

        byte[] binaryHeader;
        float[] currentTraceSamples;
        byte[][] trace_cache;
        long trace_count;

        // Constructor takes a SegyLoad to reference, note that the instance directly calls into the other cpp or cs files.
        public SEGYLoaderHelper(SegyInterop.SegyLoader loader_)
        {
            loader = loader_;
            // An empty array marks that the binary header has not been read yet.
            binaryHeader = new byte[0] { };
            currentTraceSamples = new float[0] {};
            trace_count = loader.GetNumberOfTraces();
            // One slot per trace, filled lazily; a null slot means that trace header has not been
            // fetched.
            trace_cache = new byte[trace_count][];
        }

        // total number of traces in the segy file, or VDS object. Read from metadata
        public long NumberOfTraces()
        { 
            return trace_count;
        }

        // not used anymore.  reads a value from the binary header
        public int NumberOfSamplesPerTrace()
        {
            // The stored location is file-absolute, which is what GetBinaryHeaderValue expects.
            return GetBinaryHeaderValue(Segy.BinaryHeaderFields.NumberOfSamplesPerTrace.ByteLocation, (int)Segy.BinaryHeaderFields.NumberOfSamplesPerTrace.FieldWidth);
        }


        // Get the 3200 byte textual file header as a string, decoded as EBCDIC.
        public string GetTextualHeader()
        {
            byte[] fileHeaderArray = loader.ReadTextualHeader();
            SEGYReader.CharacterEncoding encoding = SEGYReader.CharacterEncoding.EBCDIC;
            return SEGYReader.EncodeTextualFileHeader(fileHeaderArray, encoding);
        }

        // Read a value from the 400 byte header, reading position bytes from the start of the file, with width row widths.
        public int GetBinaryHeaderValue(int position, int width)
        {
            // The binary header is read once on first use and then reused.
            if (binaryHeader.Length == 0)
            {
                binaryHeader = loader.ReadBinaryHeader();
            }

            // the position is offset to the 400 byte binary header by subtracting 3200.
            return loader.ReadFieldFromHeader(binaryHeader, position - 3200, width);
        }

        // Used for the VDS loader (as opposed to disk loader)
        // GetTraceHeaderValue returns an integer value at a specified position from the beginning of the trace header, for tracenumber trace.
        // the first 3600 bytes are the file header, so to read traces only, you need to offset that by 3600, Because this is a trace header.
        // Width is the number of bytes in the field.

        public int GetTraceHeaderValue(long trace, int position, int width)
        {
            // Cache the trace array, further reads just access the same array and read from that again
            if(trace_cache[trace] == null)
            {
                // The header is cached on first access so later field reads on the same trace skip
                // the loader call.
                var traceHeader = loader.GetTraceHeader(trace);
                trace_cache[trace] = traceHeader;
                return loader.ReadFieldFromHeader(traceHeader, position, width);
            }
            else
            {
                var traceHeader = trace_cache[trace];
                return loader.ReadFieldFromHeader(traceHeader, position, width);
            }
        }

        // Used for the VDS loader (as opposed to disk loader)
        // GetTraceHeaderValue from an array of header values (so traces do not have to be read sequentially)
        public int GetTraceHeaderValue(byte[] header, int position, int width)
        {
            return loader.ReadFieldFromHeader(header, position, width);
        }

        // Read float, adjusting for IBM floats when needed.
        public double ReadFloatFieldFromHeader(byte[] header, int position, int width, bool isIBMFloat)
        {
            return loader.ReadFloatFieldFromHeader(header, position, width, isIBMFloat);
        }

        // Used for the segy on disk loader (as opposed to VDS loader)
        // GetTraceHeaderValue returns an integer value at a specified position from the beginning of the trace header, for tracenumber trace.
        // the first 3600 bytes are the file header, so to read traces only, you need to offset that by 3600, Because this is a trace header.
        // Width is the number of bytes in the field.
        //
        // This method assumes that the trace header has already been read, and the data was stored into the header here.
        public int ReadFieldFromHeader(byte[] header, int position, int width)
        {
            return loader.ReadFieldFromHeader(header, position, width);

        }

        // Gets one full trace header from the current file.
        public byte[] GetTraceHeader(long trace)
        {
            // Shares the cache with GetTraceHeaderValue and GetTrace, so a header fetched by any
            // of them is reused here.
            if (trace_cache[trace] != null)
                return trace_cache[trace];

            byte[] traceHeader = loader.GetTraceHeader(trace);
            trace_cache[trace] = traceHeader;
            return traceHeader;
        }

        public byte[][] GetTraceHeaders(long start, long end)
        {
            // This call bypasses the trace cache and does not fill it.
            return loader.GetTraceHeaders(start, end);
        }

        // This call sets up to get sample values, by reading the header from the trace and storing it so that either GetSample or GetSamples can read the actual values. (so you don't read the trace header twice)
        public void GetTrace(long tracenumber)
        {
            // Replaces the current samples, so GetSamples always refers to the last trace read
            // here.
            var trace = loader.GetTrace(tracenumber);   // trace header and all samples
            byte[] traceHeader = trace.header;          // trace header only
            trace_cache[tracenumber] = traceHeader;     // cache the header of the trace.
            currentTraceSamples = trace.samples;              // cache all the samples
        }

        // return all samples from the most recently read trace.
        public float[] GetSamples()
        {
            return currentTraceSamples;

        }

        // return one sample value from the most recently read trace
        public float GetSample(long trace, int sample)
        {
            // Reloads the whole trace on every call, so reading many samples of one trace is
            // cheaper through GetTrace and GetSamples.
            GetTrace(trace);
            var val = GetSamples();
            return val[sample];
        }

        // This method returns both trace header and trace samples, for each of the traces from the file, in the index range.
        public SegyInterop.Trace[] GetTraces(long start, long end)
        {
            return loader.GetTraces(start, end);
        }

    }
}
