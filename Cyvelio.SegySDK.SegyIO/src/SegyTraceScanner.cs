using Cyvelio.SegySDK.FileIO;
using System.Collections.Generic;

namespace Cyvelio.SegySDK.SegyIO
{
    /// <summary>
    /// SegyTraceScanner iterates trough a segy file using binary header information.
    /// </summary>
    public class SegyTraceScanner 
    {
        private FileReader _reader;
        private SegyTraceHeader _traceHeaderReader;
        private readonly long _fileSize;
        private readonly int _traceSize;
        /// <summary>
        /// Fixed header length. It is added to the sample bytes to get the full trace stride.
        /// </summary>
        private const int _traceHeaderSize = 240; // In bytes. Trace header is always 240 bytes.
        private long _currentOffset;

        public Dictionary<string, double> Headers;

        public long CurrentOffset => _currentOffset;
        public int TraceSize => _traceSize;

        public SegyTraceScanner(FileReader reader)
        {
            _reader = reader;
            _traceHeaderReader = new SegyTraceHeader(reader);
            // Scanning starts right after the 3200-byte text header and the 400-byte binary
            // header.
            _currentOffset = 3600;
            _fileSize = reader.GetFileSize();
            _traceSize = GetTraceSize();
            Headers = new Dictionary<string, double>();
        }

        /// <summary>
        /// Assumes every trace has the same sample count as the first one. If a later trace's
        /// header differs, every later offset is misaligned.
        /// </summary>
        private int GetTraceSize()
        {
            //read samples per trace info from next trace header for speed reason
            var traceHeader = _traceHeaderReader.Read(_currentOffset);
            var samplesPerTrace = (int)traceHeader["SamplesPerTrace"];
            var segyBinaryHeader = new SegyBinaryHeader(_reader);
            var sampleFormat = segyBinaryHeader.SampleFormat;
            // Example: 1001 samples of a 4-byte format give 1001*4+240 = 4244 bytes per trace.
            return samplesPerTrace * sampleFormat.GetSampleSize() + _traceHeaderSize;
        }

        /// <summary>
        /// Move, to next trace
        /// </summary>
        /// <returns></returns>
        public bool Move()
        {
            // Stops once the offset reaches the file size. A trailing partial trace is still read,
            // and its Load may run past the end of the file.
            if (_currentOffset >= _fileSize)
            {
                return false;
            }
            // Headers holds the trace just read. After this call, CurrentOffset already points at
            // the next trace.
            Headers = _traceHeaderReader.Read(_currentOffset);
            _currentOffset = _currentOffset + _traceSize;
            return true;
        }
    }
}
