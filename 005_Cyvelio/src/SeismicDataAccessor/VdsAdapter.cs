/*
 * Presents an OpenVDS volume as SEG-Y-style traces. Trace headers and per-trace flags are loaded
 * in full from the wrapper at construction and then sliced per trace, while sample data is read
 * from the volume for each request. Traces are numbered across the flattened lateral axes: in 3D,
 * axis 2 is the outer index and axis 1 the inner one. Trace count, sample count and the decoded
 * textual header are cached after first use.
 */
using Cyvelio.SegySDK.SegyIO;
using OpenVDSInterop;
using SegyInterop;
using System;
using System.Linq;
using System.Text;

namespace Cyvelio.SeismicDataAccessor
{
    public class VdsAdapter: ISeismicDataAccessor, IDisposable
    {
        private readonly OpenVDSWrapper _reader;
        /// <summary>
        /// A file of 3600 bytes or fewer is reported as invalid, and so is a missing reader.
        /// </summary>
        bool ISeismicDataAccessor.IsValid => _reader != null && _reader.GetFileSize() > 3600 ;

        private long? _cachedTraceCount;
        private int? _cachedSampleCount;

        private string _textualHeader;

        private byte[] _traceHeaders;
        private byte[] _traceFlags;

        public bool HasSegyTraceHeaders => _traceHeaders != null;

        /// <summary>
        /// Flags and headers are loaded here. If the wrapper returns null headers, the later
        /// LoadAllTraceHeaders call made by GetTraceHeader asks for them again.
        /// </summary>
        public VdsAdapter(string filePath, string connectionString = null)
        {
            _reader = new OpenVDSWrapper(filePath, connectionString ?? String.Empty);
            LoadAllTraceFlags();
            LoadAllTraceHeaders();
        }


        public void Dispose()
        {
            _reader?.Dispose();
        }

        public int GetNumberOfSamplesPerTrace()
        {
            if (_cachedSampleCount.HasValue)
                return _cachedSampleCount.Value;

            _cachedSampleCount = _reader.GetAxisDescriptor(0).count;
            return _cachedSampleCount.Value;
        }


        public long GetTraceCount()
        {
            if(_cachedTraceCount.HasValue)
                return _cachedTraceCount.Value;
            var isTwoD = _reader.Is2D();
            // In 3D the count is the product of the two lateral axis counts, e.g. 100 by 200 gives
            // 20000 traces.
            _cachedTraceCount = isTwoD ? _reader.GetAxisDescriptor(1).count : _reader.GetAxisDescriptor(2).count * _reader.GetAxisDescriptor(1).count;
            return _cachedTraceCount.Value;
        }

        /// <summary>
        /// Compares how often 0x40, the EBCDIC space, and 0x20, the ASCII space, occur. A tie,
        /// including an empty header, is treated as ASCII.
        /// </summary>
        private bool IsEbcdic(byte[] data)
        {
            int asciiCount = 0;
            int ebcdicCount = 0;
            foreach (var b in data)
            {
                switch (b)
                {
                    case 0x20:
                        asciiCount++;
                        break;
                    case 0x40:
                        ebcdicCount++;
                        break;
                }
            }

            return ebcdicCount > asciiCount;
        }


        public string GetTextualHeader()
        {
            if (_textualHeader != null)
                return _textualHeader;

            var rawData = _reader.GetTextualFileHeader();
            var isEbcdic = IsEbcdic(rawData);
            // Registering the code-pages provider makes GetEncoding(37) available on .NET Core,
            // where only a few encodings are built in.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding ascii = isEbcdic ? Encoding.GetEncoding(37) : System.Text.Encoding.ASCII;
            _textualHeader = ascii.GetString(rawData, 0, rawData.Length);
            return _textualHeader;
        }

        private void LoadAllTraceHeaders()
        {
            if (_traceHeaders != null)
                return;

            _traceHeaders = _reader.GetAllSegyTraceHeaders();
        }

        private void LoadAllTraceFlags()
        {
            if (_traceFlags != null)
                return;

            _traceFlags = _reader.GetAllTraceFlags();
        }

        /// <summary>
        /// end is exclusive. With no headers loaded, each entry is a zero-filled array of
        /// TraceHeaderSize bytes. Otherwise trace t is copied from offset t * TraceHeaderSize in
        /// the flat buffer.
        /// </summary>
        public byte[][] GetTraceHeaders(long start, long end)
        {

            var count = end - start;
            var result = new byte[count][];

            for (int i = 0; i < count; i++)
            {
                result[i] = new byte[Segy.TraceHeaderSize];

                if (_traceHeaders != null)
                {
                    int offset = (int)((start + i) * Segy.TraceHeaderSize);
                    Array.Copy(_traceHeaders, offset, result[i], 0, Segy.TraceHeaderSize);
                }
            }

            return result;
        }


        /// <summary>
        /// end is exclusive. In 3D the read covers whole rows of axis 1, from the row that holds
        /// start to the row that holds end - 1, and at least one row. E.g. with 200 traces per row,
        /// traces 350 to 450 read rows 1 and 2.
        /// </summary>
        public Trace[] GetTraces(long start, long end)
        {
            var count = end - start;

            var nSamples = GetNumberOfSamplesPerTrace();
            var nTracesInFile = GetTraceCount();
            if (end >= nTracesInFile)
                end = nTracesInFile;

            var nInlines = _reader.GetAxisDescriptor(1).count;
            int[] min = new int[3];
            int[] max = new int[3];
            if (_reader.Is2D())
            {
                // In 2D the first read axis is the trace index itself and the second is the sample
                // axis.
                min[0] = (int)start;
                min[1] = 0;
                max[0] = (int)end;
                max[1] = nSamples;
            }
            else
            {
                min[0] = (int)(start / nInlines);
                min[1] = 0;
                min[2] = 0;
                max[0] = (int)Math.Max((end + nInlines - 1) / nInlines, start / nInlines + 1);
                max[1] = nInlines;
                max[2] = nSamples;
            }

            var headers = GetTraceHeaders(start, end);
            // When the file has no flags, every requested trace gets flag 1.
            var flags = _traceFlags != null ? _traceFlags.Skip((int)start).Take((int)count).ToArray() : Enumerable.Repeat((byte)1, (int)count).ToArray();
            var data = _reader.Read(min, max, 0);



            var result = new Trace[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = new Trace
                {
                    header = headers[i],
                    flag = flags[i],
                    samples = new float[nSamples]
                };

                // The read starts at the first trace of a row (in 3D), so trace i sits after the
                // traces of that row before start, nSamples floats each.
                Array.Copy(data, (start - min[0] * (_reader.Is2D() ? 1 : nInlines) + i) * nSamples, result[i].samples, 0, nSamples);
            }
            return result;
        }
       

        

        public int GetHeaderValue(byte[] header, int position, int width)
        {
            return _reader.ReadField(header, position, width);
        }

        /// <summary>
        /// Returns int.MinValue when the index is out of range, when no headers are loaded, or when
        /// the trace's flag is 0. Otherwise it reads the field from a copy of that trace's header.
        /// </summary>
        public int GetTraceHeaderValue(long traceIndex, int position, int width)
        {
            if(traceIndex<0 || traceIndex>=GetTraceCount())
                return int.MinValue;

            if (_traceHeaders == null)
                return int.MinValue; 

            if(_traceFlags != null && _traceFlags[traceIndex] == 0)
                return int.MinValue;

            byte[] header = new byte[Segy.TraceHeaderSize];
            Array.Copy(_traceHeaders, traceIndex * Segy.TraceHeaderSize, header, 0, Segy.TraceHeaderSize);
            return GetHeaderValue(header, position, width);
        }

        public byte[] GetBinaryHeader()
        {
            return _reader.GetBinaryHeader();
        }

        public Segy.Endian GetEndianness()
        {
            // Any nonzero endianness value from the wrapper counts as little endian.
            if (_reader.GetSegyEndianness() != 0)
                return Segy.Endian.LITTLE;

            return Segy.Endian.BIG;
        }

       

        public Segy.Dimension GetDimension()
        {
            if (_reader.Is2D())
                return Segy.Dimension.Dimension2D;

            return Segy.Dimension.Dimension3D;
        }

        /// <summary>
        /// Goes through GetTraces for a single trace, so in 3D the whole row holding that trace is
        /// read to return one sample.
        /// </summary>
        public float GetSample(long trace, int sample)
        {
            var traces = GetTraces(trace, trace + 1);
            return traces[0].samples[sample];
        }

        public byte[] GetRawTextualHeader()
        {
            return _reader.GetTextualFileHeader();
        }

        /// <summary>
        /// A 4-byte field flagged as IBM float is decoded as one; any other field is read as an
        /// integer and widened to double.
        /// </summary>
        public double ReadFloatFieldFromHeader(byte[] header, int position, int width, bool isIBMFloat)
        {
           if (isIBMFloat && width == 4)
               return SegyBulkReader.IbmToDouble((uint)_reader.ReadField(header, position, 4));
           return  Convert.ToDouble(_reader.ReadField(header, position, width));
        }

        /// <summary>
        /// Returns a zero-filled header when none are loaded. An index past the buffer makes
        /// Array.Copy throw, since there is no range check here.
        /// </summary>
        public byte[] GetTraceHeader(long trace)
        {
            LoadAllTraceHeaders();
            byte[] header = new byte[Segy.TraceHeaderSize];
            if (_traceHeaders == null)
            {
                return header;
            }
            Array.Copy(_traceHeaders, trace * Segy.TraceHeaderSize, header, 0, Segy.TraceHeaderSize);
            return header;

        }

        public int ReadFieldFromHeader(byte[] header, int position, int width)
        {
           
            return _reader.ReadField(header, position, width);
        }

        public long NumberOfTraces()
        {
            return GetTraceCount();
        }

        /// <summary>
        /// The position is shifted down by 3200 before the binary header array is indexed, so a
        /// caller passing 3217 reads from offset 17.
        /// </summary>
        public int GetBinaryHeaderValue(int position, int width)
        {
            var binaryHeader = GetBinaryHeader();
            return _reader.ReadField(binaryHeader, position - 3200, width);
        }

     
    }
}
