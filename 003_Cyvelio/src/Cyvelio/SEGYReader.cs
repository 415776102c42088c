/*
 * Provides the shared base for SEG-Y readers. SEGYFileInfo carries the file name, connection
 * parameters, text encoding and byte order. SEGYReader holds the header sizes, the lazily computed
 * trace size and trace count, and helpers that decode the textual and binary headers. Subclasses
 * supply raw header bytes through GetFileHeaderArray and field reads through
 * GetBinaryHeaderValue(int), and NumberOfBytesInTrace builds on the latter, so headers must be
 * loaded before it is first read. Static helpers convert between trace ranges, steps and counts.
 */
using Microsoft.Extensions.Logging;
using Cyvelio.GroundModel.Core.Services;
using System;
using System.Buffers.Binary;
using System.Linq;
using System.IO;
using System.Text;

namespace Cyvelio
{
    public class SEGYFileInfo
    {
        public string Filename;
        public string ConnectionParameters;
        public SEGYReader.CharacterEncoding Encoding;
        /// <summary>
        /// Readers may overwrite this while loading headers, once they detect the byte order, so
        /// afterwards the shared instance holds the detected order.
        /// </summary>
        public SEGYReader.Endian Endian;
        public SEGYFileInfo(string filename
            ,string connectionParameters
            , SEGYReader.CharacterEncoding encoding
            ,SEGYReader.Endian endian)
        {
            Filename = filename;
            ConnectionParameters = connectionParameters;
            Encoding = encoding;
            Endian = endian;
        }
    }

    public abstract class SEGYReader
    {
        public enum Dimension
        {
            D2, D3, Unknown
        }
        public enum Endian
        {
            LITTLE = 0,
            BIG = 1,
        }

        public enum CharacterEncoding
        {
            EBCDIC = 0,
            ASCII = 1,
        }
        public SEGYFileInfo FileInfo;

        /// <summary>
        /// Bytes per sample, indexed by format code minus one: code 1 maps to 4 and code 3 maps to
        /// 2.
        /// </summary>
        static int[] format_code_bytecounts = new int[] { 4, 4, 2, 4, 4, 8, 3, 1, 8, 4, 2, 8, 3, 1 };
        /// <summary>
        /// -1 marks a value not yet computed; both fields are filled in lazily.
        /// </summary>
        protected long numberOfBytesInTrace = -1;
        protected long numberOfTraces = -1;

        protected int textualheaderlength = 3200;
        protected int binaryheaderlength = 400;
        protected int traceheaderlength = 240;
        public abstract SEGYLoaderHelper GetSEGYLoader();

        public abstract long FileSize();
        public abstract long ReadTraceHeaders(SEGYFilter filter, long start_trace_index, long last_trace_index, long step);
        protected abstract byte[] GetFileHeaderArray();
        public abstract void CloseFile();
        public abstract long GetNumberOfTraces();
        public abstract int GetBinaryHeaderValue(int position);
        public abstract void ReadFileHeaders();

        public SEGYFileInfo info { get { return FileInfo; } }
        protected SEGYReader(SEGYFileInfo fileinfo)
        {
            FileInfo = fileinfo;
            numberOfTraces = -1;
        }
        public static int SampleByteCount(int format_code)
        {
            // Codes below 1 or above 14, the table length, return 0.
            if (format_code < 1 || format_code - 1 >= format_code_bytecounts.Length)
                return 0;
            return format_code_bytecounts[format_code - 1];
        }
        /// <summary>
        /// Counts the indices start, start+step and so on, stopping at end: 0 to 10 with step 3
        /// gives rest 1 and (10 - 1) / 3 + 1 = 4, covering 0, 3, 6 and 9.
        /// </summary>
        public static long CalculateNumberOfTraces(long start_index, long end_index, long step)
        {
            long diff = end_index - start_index;
            long rest = diff % step;
            return (diff - rest) / step + 1;
        }
        /// <summary>
        /// The step is chosen so that the range holds at most count indices: 0 to 99 with count 10
        /// gives (99 - 9) / 10 + 1 = 10, and CalculateNumberOfTraces(0, 99, 10) then returns 10.
        /// </summary>
        public static long CalculateStep(long start_index, long end_index, long count)
        {
            long diff = end_index - start_index;
            long rest = diff % count;
            long step = (diff - rest) / count + 1;
            return step;
        }

        public long NumberOfBytesInTrace
        {
            get
            {

                // An unknown format code returns 0 without caching, so the value is recomputed on
                // every read. With 1000 samples and format code 1, a trace is 240 + 4000 = 4240
                // bytes.
                if (numberOfBytesInTrace == -1)
                {
                    int format_code = GetBinaryHeaderValue(BinaryHeaderPos.DataSampleFormatCode);
                    int number_of_samples = GetBinaryHeaderValue(BinaryHeaderPos.NumberOfSamplesPerTrace);

                    int sample_byte_count = SampleByteCount(format_code);
                    if (sample_byte_count == 0)
                        return 0;

                    int nbytes = traceheaderlength + number_of_samples * sample_byte_count;
                    numberOfBytesInTrace = nbytes;
                }
                return numberOfBytesInTrace;
            }
        }

        public CharacterEncoding TextHeaderEncoding
        {
            // Reads and writes go through to FileInfo, so setting this changes the shared
            // SEGYFileInfo.
            get { return FileInfo.Encoding; }
            set { FileInfo.Encoding = value; }
        }

        /// <summary>
        /// Expects at least 3200 characters and returns 40 lines of 80; a shorter string makes
        /// Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static string SplitTextualHeader(string header)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 40; i++)
            {
                var h = header.Substring(i * 80, 80);
                sb.Append(h + Environment.NewLine);
            }
            return sb.ToString();
        }
        public byte[] GetRawTextualHeader()
        {
            var header = new byte[3200];
            Array.Copy(GetFileHeaderArray(), 0, header, 0, 3200);
            return header;
        }

        public static string EncodeTextualFileHeader(byte[] header, CharacterEncoding encoding)
        {
            if (encoding == CharacterEncoding.EBCDIC)
            {
                // Code page 37 needs the code pages provider on .NET Core, so the provider is
                // registered before the lookup.
                Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(37).GetString(header, 0, header.Length);
            }
            return Encoding.ASCII.GetString(header, 0, header.Length);
        }

        public string ReadTextualFileHeader(CharacterEncoding encoding)
        {
            var header = GetRawTextualHeader();
            if (encoding == CharacterEncoding.EBCDIC)
                return Encoding.GetEncoding(500).GetString(header, 0, header.Length);
            return Encoding.ASCII.GetString(header, 0, header.Length);
        }

        public int GetBinaryHeaderValue(BinaryHeaderPos position)
        {
            int position_int = Convert.ToInt32(position);
            return GetBinaryHeaderValue(position_int);
        }
        public static int BinaryHeaderFieldByteCount(int position)
        {
            // Fields are two bytes unless listed here: positions up to 3209, position 3297 and
            // positions from 3261 on take 4, so 3225 gives 2 and 3201 gives 4.
            int bytes = 2;
            if (position <= 3209 || position == 3297 || position >= 3261)
                bytes = 4;
            // This check runs after the four-byte rule, so these two positions override it with 8.
            if (position == 3273 || position == 3281)
                bytes = 8;
            return bytes;
        }

        public static byte[] Combine(byte[] first, byte[] second)
        {
            return first.Concat(second).ToArray();
        }
    }
}
