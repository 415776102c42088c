/*
 * Describes the byte layout of SEG-Y headers as static tables of HeaderField entries. Each entry
 * pairs a 1-based byte position with a field width of two or four bytes. Binary header positions
 * start at 3201 because they count from the start of the file, after the 3200-byte textual header.
 * Trace header positions count from the start of each 240-byte trace header.
 * SEGYLoaderHelper.NumberOfSamplesPerTrace reads an entry's ByteLocation and casts its FieldWidth
 * to int to get the byte count it passes to the loader.
 */
using Autofac.Features.Indexed;
using Cyvelio.GroundModel.Core.Services;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyvelio
{
    public class Segy
    {

        /// <summary>
        /// Together with the 3200-byte textual header, this puts the first trace at byte offset
        /// 3600.
        /// </summary>
        private const int BinaryFileHeaderSize = 400;
        /// <summary>
        /// Every trace header takes this many bytes ahead of that trace's samples.
        /// </summary>
        private const int TraceHeaderSize = 240;
        public Segy() { }
        /// <summary>
        /// A header field's 1-based position plus its width, counted the same way as the tables
        /// below.
        /// </summary>
        public class HeaderField
        {
            public int ByteLocation { get; set; }
            public FieldWidth FieldWidth { get; set; }

            public HeaderField(int byteLocation, FieldWidth fieldWidth)
            {
                this.ByteLocation = byteLocation;
                this.FieldWidth = fieldWidth;
            }

            /// <summary>
            /// Zero marks an unset location, since every real position in the tables is 1 or
            /// higher.
            /// </summary>
            private bool Defined()
            {
                return this.ByteLocation != 0;
            }
        }
        /// <summary>
        /// This is a separate type from SEGYReader.Endian, though its numeric values are the same,
        /// so converting between the two needs an explicit cast.
        /// </summary>
        public enum Endian
        {
            LITTLE = 0,
            BIG = 1,
        }
        /// <summary>
        /// The underlying values equal the byte counts, so (int)FieldWidth.FourByte yields 4 and
        /// can be passed straight through as a read width.
        /// </summary>
        public enum FieldWidth
        {
            [Description("2 byte")]
            TwoByte = 2,
            [Description("4 byte")]
            FourByte = 4,
        }
        /// <summary>
        /// These positions are absolute within the file. Subtracting 3200 gives the position inside
        /// the 400-byte binary header, so SampleInterval at 3217 becomes 17, as
        /// SEGYLoaderHelper.GetBinaryHeaderValue does.
        /// </summary>
        public static class BinaryHeaderFields
        {
            public static HeaderField JobIdNumber = new HeaderField(3201, FieldWidth.FourByte);
            public static HeaderField LineNumber = new HeaderField(3205, FieldWidth.FourByte);
            public static HeaderField ReelNumber = new HeaderField(3209, FieldWidth.FourByte);
            public static HeaderField NumberOfDataTracesPerEnsemble = new HeaderField(3213, FieldWidth.TwoByte);
            public static HeaderField NumberOfAuxiliaryTracesPerEnsemble = new HeaderField(3215, FieldWidth.TwoByte);
            public static HeaderField SampleInterval = new HeaderField(3217, FieldWidth.TwoByte);
            public static HeaderField OriginalSampleInterval = new HeaderField(3219, FieldWidth.TwoByte);
            public static HeaderField NumberOfSamplesPerTrace = new HeaderField(3221, FieldWidth.TwoByte);
            public static HeaderField NumberOfSamplesPerTraceOrigFieldRecording = new HeaderField(3223, FieldWidth.TwoByte);
            public static HeaderField DataSampleFormatCode = new HeaderField(3225, FieldWidth.TwoByte);
            public static HeaderField EnsembleFold = new HeaderField(3227, FieldWidth.TwoByte);
            public static HeaderField TraceSortingCode = new HeaderField(3229, FieldWidth.TwoByte);
            public static HeaderField MeasurementSystem = new HeaderField(3255, FieldWidth.TwoByte);
            /// <summary>
            /// SEGYReader.BinaryHeaderFieldByteCount also treats 3297 as a four-byte field, so both
            /// agree on this width.
            /// </summary>
            public static HeaderField Endianess = new HeaderField(3297, FieldWidth.FourByte);
            /// <summary>
            /// After the 3200 subtraction this field sits 303 bytes into the 400-byte binary
            /// header.
            /// </summary>
            public static HeaderField FixedLengthTraceFlag = new HeaderField(3503, FieldWidth.TwoByte);

        }
        /// <summary>
        /// These positions are relative to the start of each trace header and all fall inside its
        /// 240 bytes; the last entry, TimeScalar at 215, ends at byte 216.
        /// </summary>
        public static class TraceHeaderFields
        {
            public static HeaderField TraceSeqNumberWithinLine = new HeaderField(1, FieldWidth.FourByte);
            public static HeaderField TraceSeqNumberWithinFile = new HeaderField(5, FieldWidth.FourByte);
            public static HeaderField OriginalFieldRecordNumber = new HeaderField(9, FieldWidth.FourByte);
            public static HeaderField TraceWithinOriginalFieldRecord = new HeaderField(13, FieldWidth.FourByte);
            public static HeaderField EnergySourcePointNumber = new HeaderField(17, FieldWidth.FourByte);
            public static HeaderField EnsembleNumber = new HeaderField(21, FieldWidth.FourByte);
            public static HeaderField TraceNumberInEnsemble = new HeaderField(25, FieldWidth.FourByte);
            public static HeaderField TraceIdentificationCode = new HeaderField(29, FieldWidth.TwoByte);
            public static HeaderField ElevationOfReceiverGroup = new HeaderField(41, FieldWidth.FourByte);
            public static HeaderField SurfaceElevationAtSourceLocation = new HeaderField(45, FieldWidth.FourByte);
            public static HeaderField SourceDepthBelowSurface = new HeaderField(49, FieldWidth.FourByte);
            public static HeaderField SeismicDatumElevationAtReceiverGroup = new HeaderField(53, FieldWidth.FourByte);
            public static HeaderField SeismicDatumElevationAtSource = new HeaderField(57, FieldWidth.FourByte);
            public static HeaderField WaterColumnHeightAtSourceLocation = new HeaderField(61, FieldWidth.FourByte);
            public static HeaderField WaterColumnHeightAtReceiverGroupLocation = new HeaderField(65, FieldWidth.FourByte);
            /// <summary>
            /// Both scalar fields can be added as filter columns and passed as scalar_index to
            /// SEGYFilter.GetScaledValue. A stored -100 divides the paired value by 100, and 100
            /// multiplies it.
            /// </summary>
            public static HeaderField ElevationScalar = new HeaderField(69, FieldWidth.TwoByte);
            public static HeaderField CoordinateScalar = new HeaderField(71, FieldWidth.TwoByte);
            public static HeaderField SourceXCoordinate = new HeaderField(73, FieldWidth.FourByte);
            public static HeaderField SourceYCoordinate = new HeaderField(77, FieldWidth.FourByte);
            public static HeaderField GroupXCoordinate = new HeaderField(81, FieldWidth.FourByte);
            public static HeaderField GroupYCoordinate = new HeaderField(85, FieldWidth.FourByte);
            public static HeaderField CoordinateUnits = new HeaderField(89, FieldWidth.TwoByte);
            public static HeaderField LagTimeA = new HeaderField(105, FieldWidth.TwoByte);
            public static HeaderField LagTimeB = new HeaderField(107, FieldWidth.TwoByte);
            public static HeaderField DelayRecordingTime = new HeaderField(109, FieldWidth.TwoByte);
            public static HeaderField MuteTimeStart = new HeaderField(111, FieldWidth.TwoByte);
            public static HeaderField MuteTimeEnd = new HeaderField(113, FieldWidth.TwoByte);
            public static HeaderField NumberOfSamplesInThisTrace = new HeaderField(115, FieldWidth.TwoByte);
            public static HeaderField SampleIntervalForThisTrace = new HeaderField(117, FieldWidth.TwoByte);
            public static HeaderField EnsembleXCoordinate = new HeaderField(181, FieldWidth.FourByte);
            public static HeaderField EnsembleYCoordinate = new HeaderField(185, FieldWidth.FourByte);
            /// <summary>
            /// A SEGYFilter built with AddFilter(ByteLocation, (int)FieldWidth) from these entries
            /// reads the inline and crossline number of every visited trace.
            /// </summary>
            public static HeaderField Inline = new HeaderField(189, FieldWidth.FourByte);
            public static HeaderField Crossline = new HeaderField(193, FieldWidth.FourByte);
            public static HeaderField Shotpoint = new HeaderField(197, FieldWidth.FourByte);
            public static HeaderField ShotpointScalar = new HeaderField(201, FieldWidth.TwoByte);
            public static HeaderField TimeScalar = new HeaderField(215, FieldWidth.TwoByte);
        }
    }
}
