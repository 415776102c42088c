using Cyvelio.SeismicDataAccessor;
using Cyvelio.GroundModel.Core.Services;
using Microsoft.Extensions.Logging;
using System;

namespace Cyvelio
{
/// <summary>
/// Reads SEG-Y data held in a VDS volume through the OpenVDS-based loader.
/// </summary>
public class SEGYVDSReader : SEGYReader
    {
        // Cloud Reader.
        protected byte[] binaryHeader;
        protected byte[] fileHeaderArray;

        private SegyInterop.SegyLoader loader;

        // constructor for the cloud type of file access.
        public SEGYVDSReader(SEGYFileInfo fileinfo) : base(fileinfo)
        {
            // Calculate an endian neutral, cloud URL to the object containing the SEGY data
            try
            {
                // Calculate a vds:// URL to the root of the VDS object and build a connection string to provide new OpenVDS SDK API's
                // Connection parameter may also be an URL to a SAS or STS token service
                var (vdsUrl, connectionString) = CloudUtils.BuildVdsUrlAndConnectionString(fileinfo.Filename, fileinfo.ConnectionParameters);

                // The requested byte order is kept so a change made by ReadFileHeaders can be
                // detected.
                SEGYReader.Endian endian = fileinfo.Endian;

                loader = new SegyInterop.SegyLoader(vdsUrl, connectionString, endian == Endian.LITTLE);
                // ReadFileHeaders may flip FileInfo.Endian if the format code reads as invalid.
                ReadFileHeaders();
                // Pass endianness deal into SegyLoader
                // detect endianness (caclulating BinaryHeaderValue with little endian always, and checking for sentty format code <= 16 of not)
                // If after the little endian read, the format code is corrupt, then call the loader again, but set to big endian.
                // Once the format code is good, then commit to the endianness and use it in all subsequent reads.

                if (this.FileInfo.Endian != endian)
                {
                    // The endianness was not detetecte to be what we thought, so force a reload with the big endian setting, and read file headers again.
                    loader.Dispose();
                    // The loader is rebuilt with the corrected byte order so all later reads
                    // decode the same way as the headers.
                    loader = new SegyInterop.SegyLoader(vdsUrl, connectionString, (this.FileInfo.Endian == Endian.LITTLE));
                    this.ReadFileHeaders();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so no reader exists without a loader or
                // headers.
                CoreLogger.Instance.Log(ex.Message, LogLevel.Error);
                loader?.Dispose();
                throw;
            }

        }

        // return size of file (from vds loader instance)
        public override long FileSize()
        {
            return (long)loader.Size();
        }

        /// <summary>
        /// gets the VDS loader as a ISeismicDataLoader
        /// </summary>
        /// <returns>SEGYLoaderHelper - the object to be used like geomodel calls segyloader - see code for public call matches</returns>
        public override ISeismicDataAccessor GetSEGYLoader() 
        {
            // Each call wraps the same loader in a new adapter, so disposing this reader affects
            // every adapter.
            return new SEGYLoaderHelper(this.loader);
        }
        // getter protected by object instance type
        protected override byte[] GetFileHeaderArray()
        {
            return this.fileHeaderArray;
        }



        /// <summary>
        /// Get an array of data based on the range specified
        /// </summary>
        /// <param name="start_trace_index">starting logical index</param>
        /// <param name="last_trace_index">stoping logical index</param>
        /// <param name="step">skip sizse, not necessarily evenly spaced</param>
        /// <returns>arrya of byte arrays in the shape of [count of traces][header bytes] </returns>
        private byte[][] GetTraceHeaders(long start_trace_index, long last_trace_index, long step)
        {

            if (step == 1)
            {
               // The loader's end index is exclusive, so one is added to include last_trace_index.
               return this.loader.GetTraceHeaders(start_trace_index, last_trace_index + 1);
            }

            var headers = new System.Collections.Generic.List<byte[]>();
                  // Start at 1st trace header.
                  for (long i = start_trace_index; i <= last_trace_index; i += step)
            { 
                // Strided reads fetch traces one at a time.
                var header = loader.GetRawTrace(i);
                headers.Add(header);
            }

            return headers.ToArray();
        }


        /// <summary>
        /// Read trace headers that are already within an instance of the filter .  Exposed for row datavative classes like SEGYFixedLengthReader
        /// this method uses accessors to data values being read in, so .NET file access read goes here.
        /// Values that are read must be casted from another type if they are stored as floating point during initial analysis to characterize the file.
        /// The header in the file for rev 2 and onward uses certain fields as floating point, but the singleton wants as much as possible for the segy loader
        /// to be as close to segy standards as possible. If any type casting is needed, the SEGYFilter class has a mechanism got that
        /// </summary>
        /// <param name="filter">Segy Filters for dense matrix sampling used in geomodel for compression</param>
        /// <param name="start_trace_index">starting index</param>
        /// <param name="last_trace_index">stopping index</param>
        /// <param name="step">step size</param>
        /// <returns></returns>
        /// <exception cref="System.IO.IOException"></exception>
        public override long ReadTraceHeaders(SEGYFilter filter, long start_trace_index, long last_trace_index, long step)
        {
            int size_tracedata = filter.Filters.Count;      // number of filters is the size of the buffer
            long tracedata_pos = 0;                         // cumulative position in output buffer
            long trace_count = 0;                           // number of traces read

            // Headers are fetched in one batch before any field is decoded.
            var headers = GetTraceHeaders(start_trace_index, last_trace_index, step);

            for (long idx=0; idx<headers.Length; ++idx)               // idx is the index to the header being returned.
            {
                var header = headers[idx];
                // Stop at last trace.
                if (idx > last_trace_index)
                    break;

                // These filters are locators of the data.  This is when the external metadata begins to return so it is mapped properly.
                for (int j = 0; j < filter.Filters.Count; ++j)
                {

                    var (position, width) = filter.Filters[j];

                    // Filter positions are zero-based while the loader reads from one-based
                    // positions.
                    position = position + 1;
                    // Filter positions are zero based; the loader expects one based positions.
                    var fieldVal = loader.ReadFieldFromHeader(header, position, width);     // returns 32 bit int
                    // Output is packed from trace 0, whatever start_trace_index was.
                    filter.Values[tracedata_pos + j] = fieldVal;

                }

                // This could be handled with clever offsets in the sample method.  Memory tradeoff for speed, so was done this way.
                tracedata_pos += size_tracedata;

                trace_count += 1;

            }
            return trace_count;
        }


        /// <summary>
        /// Read textual and binary file headers (service method)
        /// </summary>
        public override void ReadFileHeaders()
        {
            byte[] a, b, c;
            c = loader.ReadTextualHeader();


            a = loader.ReadBinaryHeader();


            this.binaryHeader = a;
            // The textual and binary headers are joined so GetRawTextualHeader can take the first
            // 3200 bytes as for disk files.
            b = Combine(c, this.binaryHeader);

            this.fileHeaderArray = b;


            // Same byte order check as the disk reader; the new order takes effect only when the
            // constructor rebuilds the loader.
            if (this.GetBinaryHeaderValue(BinaryHeaderPos.DataSampleFormatCode) > 16)
            {
                if (FileInfo.Endian == Endian.BIG)
                {

                    FileInfo.Endian = Endian.LITTLE;
                }
                else
                {
                    FileInfo.Endian = Endian.BIG;
                }
            }

        }

        /// <summary>
        /// Read a value from the binary header.
        /// </summary>
        /// <param name="position">logical position in the file (SEGY file and standard practice is one based, so BinaryHeaderPos is supplied as opposed to zero based)</param>
        /// <returns>32 bit int</returns>
        public override int GetBinaryHeaderValue(int position)
        {

            // Position is relative to the start of the file.  The 3200 byte header has to be offset (-3200) to get position within the header.
            var pos = position - 3200;
            // The width is looked up from the file-absolute position before it is offset.
            var bytecount = BinaryHeaderFieldByteCount(position);

            return loader.ReadFieldFromHeader(this.binaryHeader, pos, bytecount);
        }


        /// <summary>
        /// closes the file / IO resource being used
        /// </summary>
        public override void CloseFile()
        {
            if (loader is not null)
            {
                this.loader.Dispose();
            }
        }


        /// <summary>
        /// gets the number of traces in the object describing the segy file
        /// </summary>
        /// <returns>number of traces</returns>
        public override long GetNumberOfTraces()
        {
            if (this.numberOfTraces == -1)
            {
                    // The trace count comes from the volume metadata, not from the file size.
                    this.numberOfTraces = this.loader.GetNumberOfTraces();
            }
            return this.numberOfTraces;
        }


    }
}
