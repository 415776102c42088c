/*
 * Reads SEG-Y data through an OpenVDS SegyLoader addressed by a URL and connection string built
 * from the file info. Construction opens the loader with the requested byte order and reads the
 * headers. If header loading flips the byte order, the loader is reopened with the detected order
 * and the headers are read again. Header bytes are kept both combined, for the base class's
 * textual header methods, and as the binary header alone, for field reads. Trace header fields are
 * decoded by the loader into SEGYFilter.Values.
 */
using Microsoft.Extensions.Logging;
using Cyvelio.GroundModel.Core.Services;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;

namespace Cyvelio
{
    public class SEGYVDSReader : SEGYReader
    {

        /// <summary>
        /// The 400-byte binary header alone; GetBinaryHeaderValue reads from it using positions
        /// relative to it.
        /// </summary>
        protected byte[] binaryHeader;
        protected byte[] fileHeaderArray;
        CyvelioOpenVdsToolsManaged.SegyLoader loader;
        
        public SEGYVDSReader(SEGYFileInfo fileinfo) : base(fileinfo)
        {
            // Construction failures are logged and rethrown, so no reader is returned without a
            // usable loader.
            try
            {
                var (vds_url, connectionString) = CloudUtils.BuildVdsUrlAndConnectionString(fileinfo.Filename, fileinfo.ConnectionParameters);

                // Captured before ReadFileHeaders, which may overwrite FileInfo.Endian, so the two
                // can be compared afterwards.
                var endian = fileinfo.Endian;
                var is_little = endian == Endian.LITTLE;
                loader = new CyvelioOpenVdsToolsManaged.SegyLoader(vds_url, connectionString, is_little);

                ReadFileHeaders();

                // The loader was opened with the other byte order, so it is rebuilt, and the
                // second ReadFileHeaders refreshes both header arrays through the new loader.
                if (FileInfo.Endian != endian)
                {
                    loader.Dispose();
                    loader = new CyvelioOpenVdsToolsManaged.SegyLoader(vds_url, connectionString, FileInfo.Endian == Endian.LITTLE);
                    ReadFileHeaders();
                }
            }
            catch (Exception e)
            {
                CoreLogger.Instance.Log(e.Message, LogLevel.Error);
                loader?.Dispose();
                throw;
            }
        }

        public override long FileSize()
        {
            return loader.Size();
        }

        public override SEGYLoaderHelper GetSEGYLoader()
        {
            // Each helper is given this reader's loader instance, so CloseFile also affects
            // helpers already handed out.
            return new SEGYLoaderHelper(loader);
        }

        protected override byte[] GetFileHeaderArray()
        {
            return fileHeaderArray;
        }

        private byte[][] GetTraceHeaders(long start_trace_index, long last_trace_index, long step)
        {
            if (step == 1)
                return loader.GetTraceHeaders(start_trace_index, last_trace_index + 1);
            else
            {
                var list_of_trace_headers = new List<byte[]>();

                // Non-unit steps fetch one record per selected trace and return them in visit
                // order.
                for (long t = start_trace_index; t <= last_trace_index; t += step)
                {
                    var trace_header = loader.GetRawTrace(t);
                    list_of_trace_headers.Add(trace_header);
                }
                return list_of_trace_headers.ToArray();
            }
        }

        /// <summary>
        /// filter.Values must have room for one row of Filters.Count values per fetched header. The
        /// return value is the number of headers processed.
        /// </summary>
        public override long ReadTraceHeaders(SEGYFilter filter, long start_trace_index, long last_trace_index, long step)
        {
            int filters_count = filter.Filters.Count;
            long filter_value_index = 0;
            long trace_count = 0;

            var headers = GetTraceHeaders(start_trace_index, last_trace_index, step);

            for ( long _j = 0; _j < headers.Length; _j++)
            {
                if (_j > last_trace_index)
                    break;

                var trace = headers[_j];

                for (int i = 0; i < filter.Filters.Count; i++)
                {
                    var pair = filter.Filters[i];
                    // Filters store zero-based offsets, so adding one restores the 1-based
                    // position the loader is given, such as 189 for Inline.
                    var byte_location = pair.Key + 1;
                    var byte_width = pair.Value;
                    var header_value = loader.ReadFieldFromHeader(trace, byte_location, byte_width);
                    filter.Values[filter_value_index + i] = header_value;
                    
                }
                filter_value_index += filters_count;
                trace_count++;
            }
            return trace_count;
        }

        public override void ReadFileHeaders()
        {
            var txtheader = loader.ReadTextualHeader();
            var bhheader = loader.ReadBinaryHeader();
            binaryHeader = bhheader;
            // The textual and binary headers are concatenated so GetRawTextualHeader can copy the
            // first 3200 bytes.
            var fileheader = Combine(txtheader, binaryHeader);
            fileHeaderArray = fileheader;

            int fomat_code = GetBinaryHeaderValue(BinaryHeaderPos.DataSampleFormatCode);
            // As in the file reader, a code above 16 flips the byte order stored in the shared
            // SEGYFileInfo, which the constructor then detects.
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
            // Positions are absolute in the file, so 3225 becomes 25 within the binary header.
            int offset = position - 3200;

            int bytecount = BinaryHeaderFieldByteCount(position);
            return loader.ReadFieldFromHeader(binaryHeader, offset, bytecount);
        }

        public override void CloseFile()
        {
            if ((loader as IDisposable) != null)
                ((IDisposable)loader).Dispose();
        }

        public override long GetNumberOfTraces()
        {
            if (numberOfTraces == -1)
            {
                // The count is asked of the loader once and cached in the base field.
                numberOfTraces = loader.GetNumberOfTraces();
            }
            return numberOfTraces;
        }
    }

}
