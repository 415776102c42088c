/*
 * Reads SEG-Y data from a local file through one BinaryReader that stays open from construction
 * until CloseFile. The constructor records the file length and loads the 3600-byte file header,
 * from which the base class derives the size of each trace. ReadTraceHeaders then seeks straight
 * to each requested trace and decodes the filter's fields into SEGYFilter.Values. Byte order comes
 * from SEGYFileInfo.Endian, which ReadFileHeaders may flip after checking the sample format code.
 */
using Microsoft.Extensions.Logging;
using Cyvelio.GroundModel.Core.Services;
using System;
using System.Buffers.Binary;
using System.Linq;
using System.IO;

namespace Cyvelio
{
    public class SEGYFileReader : SEGYReader
    {
        /// <summary>
        /// Owned by this instance and opened with FileShare.Read, so other readers can open the
        /// same file for reading at the same time.
        /// </summary>
        BinaryReader reader_;
        long fileSize;
        protected byte[] fileHeaderArray;

        public SEGYFileReader(SEGYFileInfo fileinfo) : base(fileinfo)
        {

            var path = fileinfo.Filename;
            var info = new FileInfo(path);
            // The length is captured only once, so later growth of the file is not seen by
            // FileSize or GetNumberOfTraces.
            fileSize = info.Length;
            var reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            reader_ = reader;

            // This must run after reader_ is assigned, because it reads through it.
            ReadFileHeaders();
        }

        public override long FileSize()
        {
            return fileSize;
        }

        public override SEGYLoaderHelper GetSEGYLoader()
        {
            throw new NotSupportedException();
        }

        protected override byte[] GetFileHeaderArray()
        {
            return fileHeaderArray;
        }

       

        /// <summary>
        /// Visits traces start, start+step and so on up to last, inclusive. filter.Values must
        /// already have room for Filters.Count values per visited trace: start 0, last 10, step 5
        /// visits 0, 5 and 10 and needs three rows.
        /// </summary>
        public override long ReadTraceHeaders(SEGYFilter filter, long start_trace_index, long last_trace_index, long step)
        {
            var trace_header_bytes = new byte[traceheaderlength];

            long start = textualheaderlength + binaryheaderlength;
            long bytes_in_trace = NumberOfBytesInTrace;
            long filter_index = 0;
            long trace_index = 0;
            for (long t = start_trace_index; t <= last_trace_index; t += step)
            {
                if (t > last_trace_index)
                    break;
                // Traces are fixed size and begin after the 3600 header bytes, so with 4240-byte
                // traces, trace 2 starts at 3600 + 8480 = 12080.
                long position = start + t * bytes_in_trace;
                reader_.BaseStream.Seek(position, SeekOrigin.Begin);
                int r = reader_.Read(trace_header_bytes, 0, trace_header_bytes.Length);

                int filter_count = filter.Filters.Count;

                var span = (Span<byte>)trace_header_bytes;
                for (int si = 0; si < filter.Filters.Count; si++)
                {
                    var sample_filter = filter.Filters[si];
                    // Key is zero-based within the trace header because SEGYFilter.AddFilter
                    // subtracts one from the position it is given.
                    var byte_location = sample_filter.Key;
                    var byte_value = sample_filter.Value;

                    // Two-byte fields are decoded as signed 16-bit values. Widths other than 2 or
                    // 4 leave their slot unchanged.
                    if (byte_value == 2)
                    {
                        var shortSpan = span.Slice(byte_location, 2);
                        if (FileInfo.Endian == Endian.BIG)
                        {
                            int sample_value = BinaryPrimitives.ReadInt16BigEndian((ReadOnlySpan<byte>)shortSpan);
                            filter.Values[filter_index + si] = sample_value;
                        }
                        else
                        {
                            int sample_value = BinaryPrimitives.ReadInt16LittleEndian((ReadOnlySpan<byte>)shortSpan);
                            filter.Values[filter_index + si] = sample_value;
                        }

                    }
                    else if (byte_value == 4)
                    {
                        var intSpan = span.Slice(byte_location, 4);
                        if (FileInfo.Endian == Endian.BIG)
                        {
                            int sample_value = BinaryPrimitives.ReadInt32BigEndian((ReadOnlySpan<byte>)intSpan);
                            filter.Values[filter_index + si] = sample_value;
                        }
                        else
                        {
                            int sample_value = BinaryPrimitives.ReadInt32LittleEndian((ReadOnlySpan<byte>)intSpan);
                            filter.Values[filter_index + si] = sample_value;

                        }

                    }

                }
                // Values is laid out as one row per visited trace, matching the trace *
                // Filters.Count + index lookup in SEGYFilter.GetValue.
                filter_index += filter_count;
                trace_index++;
            }
            // This is the number of traces visited, not a trace index.
            return trace_index;
        }

        

        public override void ReadFileHeaders()
        {
            // One read covers both the 3200-byte textual header and the 400-byte binary header.
            fileHeaderArray = new byte[3600];
            reader_.BaseStream.Seek(0, SeekOrigin.Begin);
            var read = reader_.Read(fileHeaderArray, 0, fileHeaderArray.Length);

            // A format code above 16 is taken to mean the header was decoded with the wrong byte
            // order. Code 5 stored big-endian as 00 05 reads as 1280 when treated as
            // little-endian, so the flip is written into the shared SEGYFileInfo.
            int fomat_code = GetBinaryHeaderValue(BinaryHeaderPos.DataSampleFormatCode);
            if (fomat_code > 16)
            {
                if (FileInfo.Endian == Endian.BIG)
                    FileInfo.Endian = Endian.LITTLE;
                else
                    FileInfo.Endian = Endian.BIG;
            }
        }

        public override int GetBinaryHeaderValue(int position)
        {
            // position is 1-based from the start of the file, so 3225 reads offset 3224 of the
            // header array.
            int offset = position - 1;

            var byte_buffer = new byte[4];
            int bytecount = BinaryHeaderFieldByteCount(position);
            Array.Copy(GetFileHeaderArray(), offset, byte_buffer, 0, bytecount);
            if (FileInfo.Endian == Endian.BIG)
                Array.Reverse(byte_buffer, 0, bytecount);
            // Only the first two buffer bytes are converted, as an unsigned 16-bit value, so the
            // result is always in 0..65535; for four-byte fields read as BIG these are the
            // low-order bytes. BitConverter follows host byte order, so the reversal gives the
            // stored value on a little-endian host.
            return Convert.ToInt32(BitConverter.ToUInt16(byte_buffer, 0));
        }

        public override void CloseFile()
        {
            if (reader_ != null)
                reader_.Dispose();
        }

        public override long GetNumberOfTraces()
        {
            if (numberOfTraces == -1)
            {
                var dataSize = FileSize() - textualheaderlength - binaryheaderlength;
                var numberOfBytesInTrace = NumberOfBytesInTrace;
                // Integer division drops any trailing partial trace: a file of 3600 + 10 × 4240
                // bytes gives 42400 / 4240 = 10.
                numberOfTraces = dataSize / numberOfBytesInTrace;
            }
            return numberOfTraces;
        }
    }
}
