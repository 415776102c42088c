using Cyvelio.SeismicDataAccessor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
// Ignore Spelling: Segy Ascii Fixedlength

namespace Cyvelio
{
/// <summary>
/// Base for the disk and VDS readers; the binary header field list drives the byte widths used for
/// binary header reads.
/// </summary>
public abstract class SEGYReader
    {
        #region Private member variables.
        // Collector for binary header offsets, used to get some metadata from the SEGY file binary header.
        private List<Segy.HeaderField> BinaryHeaderFields;
        #endregion

        // character encoding values.
        public enum CharacterEncoding
        {
            EBCDIC,
            ASCII,
            Utf8 = ASCII
        }

        
        // SEG-Y endianness.
        public enum Endian
        {
            LITTLE,
            BIG,
            Little = LITTLE,
            Big = BIG
        }

        public SEGYFileInfo FileInfo;                   // File name and connection param info for both VDS and Disk access.
        protected long numberOfTraces;                  // count of number of traces

        /// <summary>
        /// Get the seismic data accessor for this reader.
        /// </summary>
        /// <returns>ISeismicDataAccessor</returns>
        public abstract ISeismicDataAccessor GetSEGYLoader();

        // return the total bytes in the segy file
        /// <summary>
        /// Get FILESIZE from Segyfile.
        /// </summary>
        /// <returns>file size as long</returns>
        public abstract long FileSize();




        /// <summary>
        /// Read trace headers into the filter based on the provided index range
        /// </summary>
        /// <param name="filter">SEGY Filter object</param>
        /// <param name="start_trace_index">starting index</param>
        /// <param name="last_trace_index">stopping index</param>
        /// <param name="step">step size</param>
        /// <returns>number of traces </returns>
        /// <exception cref="System.IO.IOException"></exception>
        public abstract long ReadTraceHeaders(SEGYFilter filter, long start_trace_index, long last_trace_index, long step);

        /// <summary>
        /// Close the underlying file or data resource.
        /// </summary>
        public abstract void CloseFile();

        /// <summary>
        /// Get the number of traces in the file.
        /// </summary>
        /// <returns>number of traces</returns>
        public abstract long GetNumberOfTraces();

    
        // Read a value from the 400 byte header.
        /// <summary>
        /// Read a value from the 400 byte header.
        /// </summary>
        /// <param name="position">Position from the beginning of the file (headers included)</param>
        /// <returns></returns>
        public abstract int GetBinaryHeaderValue(int position);

        // Get the 3200 byte file header, plus the 400 byte binary header.
        /// <summary>
        /// No longer a public interface.  Read the 3600 byte file header.
        /// </summary>
        /// <returns>3600 byte value as byte array</returns>
        protected abstract byte[] GetFileHeaderArray();

        // Get the 4KB file header, which is the first 3200 bytes of the file, plus the 400 byte binary header.
        /// <summary>
        /// Read the file header(s)
        /// </summary>
        public abstract void ReadFileHeaders();

        // Public accessor to the internal data structure.
        /// <summary>
        /// Accessor to the SEGY file info
        /// </summary>
        public SEGYFileInfo info
        {
            get
            {
                return FileInfo;
            }
        }


        // Each trace should consist of a 240 byte header, plus <NumberOfSamplePerTrace * SampleByteCount(FormatCode)> bytes. (in the case of fixed read)
        // sample byte counts are not consistent so java code has hard coded some counts for the most commonly used types. 
        // these codes might be the same if entire file is an aggregation of common types, because the aggregations don't check for consistency.

        private static int[] format_code_bytecounts = { 4, 4, 2, 4, 4, 8, 3, 1, 8, 4, 2, 8, 3, 1 };

        /// <summary>
        /// Compute number of bytes in the sample data, based on the sample count in the segy wide header, and the format code
        /// Function is obsolete for most format codes (e.g. IBM or IEEE floating point, depending on tool)
        /// </summary>
        /// <param name="format_code">format code from the segy wide header</param>
        /// <returns></returns>
        public static int SampleByteCount(int format_code)
        {
            // Codes outside 1 to 14 return 0, which NumberOfBytesInTrace treats as bad input.
            if ((format_code <= 0) || ((format_code-1) >= format_code_bytecounts.Length))     // array is zero based, format code indexes from 1 to 14.
            {
                return 0;
            }
            return format_code_bytecounts[format_code -1];
        }

        /// <summary>
        /// -1 marks the trace size as not yet computed; it is cached on first successful read.
        /// </summary>
        protected long numberOfBytesInTrace = -1;                                   // This used to be a property, but every call will store the value so it becomes a property.

        protected int textualheaderlength = 3200;                                   // Length of 1st 3200 bytes
        protected int binaryheaderlength = 400;                                     // 2nd 400 bytes.
        protected int traceheaderlength = 240;                                      // each trace has a 3rd 240 byte header.

        /// <summary>
        /// SEGYReader base class constructor for derived (SequentialRead and FixedLengthRead) classes.
        /// </summary>
        /// <param name="fileinfo">Object containing file name and other parameters</param>
        protected SEGYReader(   SEGYFileInfo fileinfo)
        {
            FileInfo = fileinfo;
            numberOfTraces = -1;
            

            #region Binary header collector
            // Only positions in this list can be read with GetBinaryHeaderValue, since
            // BinaryHeaderFieldByteCount looks the width up here.
            BinaryHeaderFields = new List<Segy.HeaderField>();
            // Add fields of interest.
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.JobIdNumber);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.LineNumber);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.ReelNumber);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.NumberOfDataTracesPerEnsemble);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.NumberOfAuxiliaryTracesPerEnsemble);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.SampleInterval);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.OriginalSampleInterval);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.NumberOfSamplesPerTrace);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.NumberOfSamplesPerTraceOrigFieldRecording);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.DataSampleFormatCode);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.EnsembleFold);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.TraceSortingCode);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.MeasurementSystem);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.Endianess);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.SEGYVersionMajor);
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.SEGYVersionMinor);
            // Fixed length trace flag - whether all assumes the same sample rate.
            BinaryHeaderFields.Add(Segy.BinaryHeaderFields.FixedLengthTraceFlag);
            #endregion
        }



        /// <summary>
        /// public static method: calculate the number of traces within the index range bounds.  Some indexed subsets may not evenly map to the step size.
        /// </summary>
        /// <param name="start_index">starting index</param>
        /// <param name="end_index">stopping index</param>
        /// <param name="step">step size</param>
        /// <returns>number of traces between indeexes given the step size</returns>
        public static long CalculateNumberOfTraces(long start_index, long end_index, long step)
        {
            // Counts indexes start, start + step, and so on that stay within end. For 0 to 10 with
            // step 3 this gives 0, 3, 6, 9, a count of 4.
            long r = end_index - start_index;
            // step must not be zero, or the modulo throws.
            long j = r % step;

            return (r - j) / step + 1;
        }


        public static long CalculateStep(long start_index, long end_index, long count)
        {
            long r = end_index - start_index;
            long j = r % count;

            // For 0 to 10 with count 3, r is 10, j is 1 and the step is 10 / 3 + 1 = 4.
            return (r - j)/count + 1;
        }



        /// <summary>
        /// number of bytes in the trace for the sample count and format code in the segy for wide headers
        /// Bytes for the sample data is based on the format code (mb NUMBER_OF_SAMPLES_PER_TRACE).  This has been a problem in the past, not sure if it's
        /// a GDAL issue, but the segy data is not consistent between vendors, and perhaps other order is added.  Cyvelio java code reflects this 'new' code
        /// and point is referenced to wiggle unites rather in the past where needed.
        /// </summary>
        /// <returns>number of bytes in a trace</returns>
        public long NumberOfBytesInTrace
        {
            get
            {
                // This returns a value that must be based on the both the sample rate and format code, so one must be read by GetBinaryHeaderValue(int) 
                if (numberOfBytesInTrace == -1)
                {
                    // Both the sample format code and the sample count are needed to size a trace.
                    int format_code = GetBinaryHeaderValue(BinaryHeaderPos.DataSampleFormatCode);
                    int step = GetBinaryHeaderValue(BinaryHeaderPos.NumberOfSamplesPerTrace);
                    int sample_size = SampleByteCount(format_code);

                    if(sample_size == 0)
                    {
                        // Returns 0 without caching, so an unknown format code is looked up again
                        // on the next access.
                        return 0;           // bad input.  
                    }
                    // For format code 1 with 1000 samples this is 240 + 1000 * 4 = 4240 bytes.
                    var total_trace_size = traceheaderlength + (step * sample_size);        // status these bytes have been added as a property.

                    numberOfBytesInTrace = total_trace_size;
                }

                return numberOfBytesInTrace;
            }
        }

        // get or set the text encoding from a segy reader class.  Old segy files had an actual ascii header.  This member is most useful to read code and translate.
        public CharacterEncoding TextHeaderEncoding
        {
            get { return FileInfo.Encoding; }
            set { FileInfo.Encoding = value; }
        }

        // Break the 3200 byte header into 40, 80 character strings for printing.
        public static string SplitTextualHeader(string header)
        {
            // Wrap the string in 80 character blocks and return.
            StringBuilder sb = new StringBuilder();
            // Expects at least 3200 characters; a shorter header throws from Substring.
            for (int i = 0; i < 40; i++)
            {
                var str = header.Substring(i * 80, 80);
                sb.Append(str + System.Environment.NewLine);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Get raw header data as read from the file.
        /// </summary>
        /// <returns>the 3200 byte textual header data in bytes, as stored in the file (i.e EBCDIC or ASCII)</returns>
        public byte[] GetRawTextualHeader()
        {
            // Get the 3200 bytes that represent the textual file header.
            var header = new byte[textualheaderlength];
            // Takes the first 3200 bytes of the cached 3600 byte file header, leaving out the
            // binary header.
            Array.Copy(GetFileHeaderArray(), 0, header, 0, textualheaderlength);
            return header;

        }

        /// <summary>
        /// convert a byte array from the file into an EBCDIC Code page format text (C# takes it in an array of characters, so the icon table needs to be consistent)
        /// </summary>
        /// <param name="header">3600 byte header from the file</param>
        /// <param name="encoding">either ascii or EBCDIC, defaulting to EBCDIC</param>
        /// <returns>string for use in SEGY load of header at beginning of process</returns>
        public static string EncodeTextualFileHeader(byte[] header, CharacterEncoding encoding)
        {
            if (encoding == CharacterEncoding.EBCDIC)
            {
                // Code page 37 is not available in .NET without registering the code pages
                // provider.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                return System.Text.Encoding.GetEncoding(37).GetString(header, 0, header.Length);
            }
            else
            {
                return System.Text.Encoding.ASCII.GetString(header);
            }
        }

        /// <summary>
        /// Read a header from the file as opposed to using one already read.  (it's possble the file isn't segy v3 or v4, so doesn't have one)
        /// </summary>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string ReadTextualFileHeader(CharacterEncoding encoding)
        {
            // 1st 3200 bytes.
            var header = GetRawTextualHeader();

            // If EBCDIC encoded, encode as EBCDIC.  Otherwise, translate to ASCII.
            // System.Text.Encoding. For more information on what encodings are available, and how to create an Encoding object,
            // see the Encoding class.  EBCDIC is acturally (IBM037, cp500(500+ charpage)...  IBM500, cp37, can be used in .net)
            if (encoding == CharacterEncoding.EBCDIC) { return System.Text.Encoding.GetEncoding(500).GetString(header, 0, header.Length); } else { return System.Text.Encoding.ASCII.GetString(header); }
        }



        /// <summary>
        /// Read a value from logical position into the 400 byte binary header.  Logical means that the SEGY documents 1st bye position as 3201, not zero
        /// </summary>
        /// <param name="position">BinaryHeaderPos enum logical position in the fiel</param>
        /// <returns>32 bit int value of the width read from the file</returns>
        public int GetBinaryHeaderValue(BinaryHeaderPos position)
        {
            // The enum value is used as the file-absolute position.
            return GetBinaryHeaderValue(Convert.ToInt32(position));
        }


        /// <summary>
        /// Get the number of bytes representated by the number of allocated bytes from the seggy wide header byte position (logical, so 1st position starts at 3201 not zero)
        /// </summary>
        /// <param name="position">Logical position in the bin header</param>
        /// <returns>number of bytes from that postion, allowed that the parameter passed is actually the bte position for the 1st byte of the int.</returns>
        public int BinaryHeaderFieldByteCount(int position)
        {
            // The fieldwidth is defined in the binary header fields dictionary.
            var fieldwidth = BinaryHeaderFields.Find(h => h.ByteLocation == position).FieldWidth;

            switch (fieldwidth)
            {
                case Segy.FieldWidth.OneByte:
                    return 1;
                case Segy.FieldWidth.TwoByte:
                    return 2;
                case Segy.FieldWidth.FourByte:
                    return 4;
                default:
                    // Other widths give 0, which leads to a zero-length read.
                    return 0;
            }

        }


        /// <summary>
        /// Concatenate two byte arrays.
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            return first.Concat(second).ToArray();
        }
    }


    /// <summary>
    /// Class that extends SEGYReader to provide access to SEGY files stored sequentially on the local file system.
    /// </summary>
    public class SEGYFileReader : SEGYReader
    {
        /// <summary>
        /// Held open from construction until CloseFile is called.
        /// </summary>
        private System.IO.BinaryReader reader_;     // This is for disk files.
        private long fileSize;
        protected byte[] fileHeaderArray;

        // Constructor for disk files.
        public SEGYFileReader(SEGYFileInfo fileinfo) : base(fileinfo)
        {

            // Start accessor to the file.
            var fname= fileinfo.Filename;
            var fi = new System.IO.FileInfo(fname);
            this.fileSize = fi.Length;

            // FileShare.Read lets other readers open the file at the same time.
            var r = new System.IO.BinaryReader(System.IO.File.Open(fname, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read));
            this.reader_ = r;

            // Read the file headers.
            this.ReadFileHeaders();
        }

        /// <summary>
        /// get file size, read when the file was opened
        /// </summary>
        /// <returns>file size in bytes</returns>
        public override long FileSize()
        {
            return this.fileSize;
        }

        public override ISeismicDataAccessor GetSEGYLoader()
        {
            // The disk reader has no VDS accessor; only SEGYVDSReader supplies one.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// protected method to return the file header from the derived class.  current class is local file, derived class is cloud
        /// </summary>
        /// <returns>raw bytes of 3600 byte segy wide header</returns>
        protected override byte[] GetFileHeaderArray()
        {
            return this.fileHeaderArray;
        }


        /// <summary>
        /// Read trace header that are already within an instance of the filter.  Exposed for row derivative classes like SEGYFixedLengthReader
        /// Method uses accessors to data values being read in, so .NET file access read goes here.
        /// Values that are read must be cast from another type if they are stored as floating point during initial analysis to characterize the file.
        /// </summary>
        /// <param name="filter">Segy Filters for dense matrix sampling used in geomodel for compression</param>
        /// <param name="start_trace_index">starting index</param>
        /// <param name="last_trace_index">stopping index</param>
        /// <param name="step">step size</param>
        /// <returns></returns>
        /// <exception cref="System.IO.IOException">Thrown when there is a read/seek error</exception>
        public override long ReadTraceHeaders(SEGYFilter filter, long start_trace_index, long last_trace_index, long step)
        {
            // One buffer is reused for every trace, so each trace's values must be copied out
            // before the next read.
            var traceheader = new byte[this.traceheaderlength];

            // Start at 1st trace header.
            long pos = this.textualheaderlength + this.binaryheaderlength;

            // In case step size is > 1.
            long num_bytes_in_trace = this.NumberOfBytesInTrace;

            long trace_out_pos = 0;
            long trace_count = 0;

            for (long i = start_trace_index; i <= last_trace_index; i += step)
            {

                // Stop at last trace.
                if (i > last_trace_index)
                    break;

                // Read one trace header.
                long trace_offset = pos + (i * num_bytes_in_trace);  // Position in the file where desired trace header is.
                // Trace i starts at 3600 + i * trace size bytes; with 4240 byte traces trace 2
                // starts at 12080.
                this.reader_.BaseStream.Seek(trace_offset, SeekOrigin.Begin);
                this.reader_.Read(traceheader, 0, traceheader.Length);

                int size_tracedata = filter.Filters.Count;          // alias to show that data is stored in this order in memory. (values are read in one block)

                Span<byte> data = traceheader;

                for (int j = 0; j < filter.Filters.Count; ++j)
                {
                    // Positions here are zero-based offsets into the 240 byte trace header, unlike
                    // the 1-based SEG-Y locations.
                    var (position, width) = filter.Filters[j];

                    // position is zero based, because this loader reads a block and extracts values by passing the whole header into the SegyLoader interface through a call.
                    if (width == 2)
                    {
                        // A 2 byte field is sign-extended into the int output.
                        Span<byte> intPiece = data.Slice(position, 2);                                                                       // 2 bytes
                        if (FileInfo.Endian == Endian.BIG)
                        {
                            var val = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(intPiece);
                            filter.Values[trace_out_pos + j] = val;
                        }
                        else
                        {
                            var val = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(intPiece);
                            filter.Values[trace_out_pos + j] = val;
                        }
                    }
                    else if (width == 4)
                    {
                        Span<byte> intPiece = data.Slice(position, 4);                                                                       // 4 bytes
                        if (FileInfo.Endian == Endian.BIG)
                        {
                            var val = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(intPiece);
                            filter.Values[trace_out_pos + j] = val;
                        }
                        else
                        {
                            var val = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(intPiece);
                            filter.Values[trace_out_pos + j] = val;
                        }
                    }


                }
                // This could be handled with clever offsets in the sample method.  Memory tradeoff for speed, so was done this way.
                trace_out_pos += size_tracedata;

                // Keep count of number of traces.
                trace_count += 1;

            }
            // The count matches CalculateNumberOfTraces for the same range and step, which callers
            // can use to size the filter values.
            return trace_count;
        }



        /// <summary>
        /// Read textual and binary file headers and cache the data so it can be accessed without further IO.
        /// </summary>
        public override void ReadFileHeaders()
        {
            // 3600 byte header = 3200 byte words + 400 byte binary header.
            this.fileHeaderArray = new byte[textualheaderlength + binaryheaderlength];

            this.reader_.BaseStream.Seek(0, SeekOrigin.Begin);
            // The whole 3600 byte textual and binary header is cached, so later binary header
            // reads need no further IO.
            this.reader_.Read(this.fileHeaderArray, 0, this.fileHeaderArray.Length);




            // Determine endianess of the file and cache it.  This may be unreliable because there is no endianess flag on earlier files.
            // Reading the sample format code tells us if endianess has been correctly guessed.  If nonsense value, toggle and read again.  This is crude but it works.
            if (GetBinaryHeaderValue(BinaryHeaderPos.DataSampleFormatCode) > 16)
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
        /// Read 4 byte header and convert to appropriate form
        /// </summary>
        /// <param name="position">Logical file position (SEGY standards are 1 indexed)</param>
        /// <returns>32 bit int value at the desired position</returns>
        public override int GetBinaryHeaderValue(int position)
        {

            // Position is relative to the start of the file (1 indexed).
            var pos = position - 1;
            // Four bytes are allocated so that a 1 or 2 byte field leaves the upper bytes zero.
            var arr = new byte[4];
            int bytecount = BinaryHeaderFieldByteCount(position);

            // pos is the 0-based file offset, which indexes the cached header array directly.
            Array.Copy(GetFileHeaderArray(), pos, arr, 0, bytecount);

            // Reverse the bytes for big endian files.
            if (FileInfo.Endian == Endian.BIG)
            {
                // Only the field's own bytes are reversed, moving a big endian value into the low
                // bytes that BitConverter reads on little endian hosts.
                Array.Reverse(arr, 0, bytecount);
            }

            // Four byte fields are converted whole; shorter fields use only the low two bytes,
            // as unsigned, so their result is never negative.
            if (bytecount == 4)
            {
                return BitConverter.ToInt32(arr, 0);
            }
            return Convert.ToInt32(BitConverter.ToUInt16(arr, 0));
        }


        /// <summary>
        /// Simple close call, disposes the binary reader.
        /// </summary>
        public override void CloseFile()
        {
            if (this.reader_ != null)
            {
                this.reader_.Dispose();
            }
        }



        /// <summary>
        /// number of traces from the header calculation or nominally calculated
        /// </summary>
        /// <returns>number of traces</returns>
        public override long GetNumberOfTraces()
        {
            if (this.numberOfTraces == -1)
            {
                // Filesize - (textual header + binary header) = total bytes in the traces = bytes per trace * number of traces.
                long totalTraceBytes = this.FileSize() - (this.textualheaderlength + this.binaryheaderlength);
                // A trace size of 0 from an unknown format code makes this division throw.
                long bytesPerTrace = this.NumberOfBytesInTrace;

                // Integer division drops any partial trace at the end of the file.
                this.numberOfTraces = totalTraceBytes / bytesPerTrace;
            }
            return this.numberOfTraces;
        }



    }
}
