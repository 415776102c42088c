// Ignore Spelling: Segy Encrypt Decodes

namespace Cyvelio
{
    /// <summary>
    /// Holds SEG-Y layout constants, header field descriptors and the enums shared by the readers.
    /// </summary>
    public class Segy
    {

        /// <summary>
        /// The binary file header follows the 3200 byte textual header, so binary field positions
        /// run from 3201 to 3600.
        /// </summary>
        const int BinaryFileHeaderSize = 400;
        
        // SEG-Y format values.
        public const int TraceHeaderSize = 240;
        
        public Segy()
        {

        }



        #region Binary Header
        /// <summary>
        /// Describes one header field by its 1-based SEG-Y byte location and its width in bytes.
        /// </summary>
        public class HeaderField
        {
            public int ByteLocation { get; set; }       // SEG-Y byte location (1-indexed).

            public FieldWidth FieldWidth { get; set; }


            public HeaderField(int byteLocation, FieldWidth fieldWidth)
            {
                this.ByteLocation = byteLocation;
                this.FieldWidth = fieldWidth;
            }

            /// <summary>
            /// A zero location marks a field with no position, since SEG-Y locations start at 1.
            /// </summary>
            private bool Defined()
            {
                return this.ByteLocation != 0;
            }
        }

        /// <summary>
        /// Enum values equal the byte count, so a cast to int gives the width passed to the field
        /// readers.
        /// </summary>
        public enum FieldWidth
        {
            [System.ComponentModel.Description("1 byte")]
            OneByte = 1,
            [System.ComponentModel.Description("2 byte")]
            TwoByte = 2,
            [System.ComponentModel.Description("4 byte")]
            FourByte = 4,
            // Names the VDS metadata pane uses for the same widths.
            Two = TwoByte,
            Four = FourByte
        }

        /// <summary>
        /// Binary header positions are file-absolute (3201 based); callers subtract 3200 to index
        /// into the 400 byte binary header.
        /// </summary>
        public static class BinaryHeaderFields
        {
            // Job identification number.
            public static HeaderField JobIdNumber = new HeaderField(3201, FieldWidth.FourByte);
            // Line number.
            public static HeaderField LineNumber = new HeaderField(3205, FieldWidth.FourByte);
            // Reel number.
            public static HeaderField ReelNumber = new HeaderField(3209, FieldWidth.FourByte);
            // Number of data traces per ensemble.
            public static HeaderField NumberOfDataTracesPerEnsemble = new HeaderField(3213, FieldWidth.TwoByte);
            // Number of auxiliary traces per ensemble.
            public static HeaderField NumberOfAuxiliaryTracesPerEnsemble = new HeaderField(3215, FieldWidth.TwoByte);
            // Sample interval.
            public static HeaderField SampleInterval = new HeaderField(3217, FieldWidth.TwoByte);
            // Original sample interval.
            public static HeaderField OriginalSampleInterval = new HeaderField(3219, FieldWidth.TwoByte);
            // Number of data samples per trace.
            public static HeaderField NumberOfSamplesPerTrace = new HeaderField(3221, FieldWidth.TwoByte);
            // Number of samples per trace for original field recording.
            public static HeaderField NumberOfSamplesPerTraceOrigFieldRecording = new HeaderField(3223, FieldWidth.TwoByte);
            // Data format code.
            public static HeaderField DataSampleFormatCode = new HeaderField(3225, FieldWidth.TwoByte);
            // Ensemble fold (number of CDP or CMP traces).
            public static HeaderField EnsembleFold = new HeaderField(3227, FieldWidth.TwoByte);
            // Trace sorting code.
            public static HeaderField TraceSortingCode = new HeaderField(3229, FieldWidth.TwoByte);
            // Measurement system (1 = meters, 2 = feet).
            public static HeaderField MeasurementSystem = new HeaderField(3255, FieldWidth.TwoByte);
            // Endianess flag (SEG-Y Rev. 2).
            public static HeaderField Endianess = new HeaderField(3297, FieldWidth.FourByte);
            // SEGY Format revision number (two separate fields)
            public static HeaderField SEGYVersionMajor = new HeaderField(3501, FieldWidth.OneByte);
            /// <summary>
            /// Major and minor revision are separate one byte fields at adjacent positions, so they
            /// must be read with a width of 1.
            /// </summary>
            public static HeaderField SEGYVersionMinor = new HeaderField(3502, FieldWidth.OneByte);
            // Fixed length trace flag - whether all assumes the same sample rate.
            public static HeaderField FixedLengthTraceFlag = new HeaderField(3503, FieldWidth.TwoByte);

            // Create map of field key to HeaderField
            private static readonly System.Collections.Generic.Dictionary<int, HeaderField> _fieldsByPosition = new System.Collections.Generic.Dictionary<int, HeaderField>
            {
                { 3201, JobIdNumber },
                { 3205, LineNumber },
                { 3209, ReelNumber },
                { 3213, NumberOfDataTracesPerEnsemble },
                { 3215, NumberOfAuxiliaryTracesPerEnsemble },
                { 3217, SampleInterval },
                { 3219, OriginalSampleInterval },
                { 3221, NumberOfSamplesPerTrace },
                { 3223, NumberOfSamplesPerTraceOrigFieldRecording },
                { 3225, DataSampleFormatCode },
                { 3227, EnsembleFold },
                { 3229, TraceSortingCode },
                { 3255, MeasurementSystem },
                { 3297, Endianess },
                { 3501, SEGYVersionMajor },
                { 3502, SEGYVersionMinor },
                { 3503, FixedLengthTraceFlag }
            };

            // Get Metadata field value by position
            public static HeaderField GetFieldByPosition(int position)
            {
                // An unknown position leaves field null rather than throwing, so callers must
                // check the result.
                _fieldsByPosition.TryGetValue(position, out var field);
                return field;
            }
        }
        #endregion

        #region Trace Header

        /// <summary>
        /// Trace header positions are 1-based from the start of each 240 byte trace header, not
        /// from the start of the file.
        /// </summary>
        public static class TraceHeaderFields
        {
            // Position within the line (the number of the trace in the line).
            public static HeaderField TraceSeqNumberWithinLine = new HeaderField(1, FieldWidth.FourByte);
            // Position within the file.
            public static HeaderField TraceSeqNumberWithinFile = new HeaderField(5, FieldWidth.FourByte);
            // Original field record number.
            public static HeaderField OriginalFieldRecordNumber = new HeaderField(9, FieldWidth.FourByte);
            // Trace within the original field record.
            public static HeaderField TraceWithinOriginalFieldRecord = new HeaderField(13, FieldWidth.FourByte);
            // Energy source point number.
            public static HeaderField EnergySourcePointNumber = new HeaderField(17, FieldWidth.FourByte);
            // Ensemble number (SEG-D format).
            public static HeaderField EnsembleNumber = new HeaderField(21, FieldWidth.FourByte);
            // Trace number within the ensemble.
            public static HeaderField TraceNumberInEnsemble = new HeaderField(25, FieldWidth.FourByte);
            // Trace identification code.
            public static HeaderField TraceIdentificationCode = new HeaderField(29, FieldWidth.TwoByte);
            // Elevation of receiver group.
            public static HeaderField ElevationOfReceiverGroup = new HeaderField(41, FieldWidth.FourByte);
            // Surface elevation at source location.
            public static HeaderField SurfaceElevationAtSourceLocation = new HeaderField(45, FieldWidth.FourByte);
            // Source depth below surface.
            public static HeaderField SourceDepthBelowSurface = new HeaderField(49, FieldWidth.FourByte);
            // Seismic datum elevation at receiver group.
            public static HeaderField SeismicDatumElevationAtReceiverGroup = new HeaderField(53, FieldWidth.FourByte);
            // Seismic datum elevation at source.
            public static HeaderField SeismicDatumElevationAtSource = new HeaderField(57, FieldWidth.FourByte);
            // Water column height at source location.
            public static HeaderField WaterColumnHeightAtSourceLocation = new HeaderField(61, FieldWidth.FourByte);
            // Water column height at receiver group location.
            public static HeaderField WaterColumnHeightAtReceiverGroupLocation = new HeaderField(65, FieldWidth.FourByte);
            // Scalar to apply to all elevations.
            public static HeaderField ElevationScalar = new HeaderField(69, FieldWidth.TwoByte);
            // Scalar to apply to all coordinates.
            public static HeaderField CoordinateScalar = new HeaderField(71, FieldWidth.TwoByte);
            // Source X coordinate.
            public static HeaderField SourceXCoordinate = new HeaderField(73, FieldWidth.FourByte);
            // Source Y coordinate.
            public static HeaderField SourceYCoordinate = new HeaderField(77, FieldWidth.FourByte);
            // Receiver group X coordinate.
            public static HeaderField GroupXCoordinate = new HeaderField(81, FieldWidth.FourByte);
            // Receiver group Y coordinate.
            public static HeaderField GroupYCoordinate = new HeaderField(85, FieldWidth.FourByte);
            // Coordinate units.
            public static HeaderField CoordinateUnits = new HeaderField(89, FieldWidth.TwoByte);
            // Lag time A.
            public static HeaderField LagTimeA = new HeaderField(105, FieldWidth.TwoByte);
            // Lag time B.
            public static HeaderField LagTimeB = new HeaderField(107, FieldWidth.TwoByte);
            // Delay recording time.
            public static HeaderField DelayRecordingTime = new HeaderField(109, FieldWidth.TwoByte);
            // Mute time start.
            public static HeaderField MuteTimeStart = new HeaderField(111, FieldWidth.TwoByte);
            // Mute time end.
            public static HeaderField MuteTimeEnd = new HeaderField(113, FieldWidth.TwoByte);
            // Number of samples in this trace.
            public static HeaderField NumberOfSamplesInThisTrace = new HeaderField(115, FieldWidth.TwoByte);
            // Sample interval for this trace.
            public static HeaderField SampleIntervalForThisTrace = new HeaderField(117, FieldWidth.TwoByte);
            // Ensemble X coordinate.
            public static HeaderField EnsembleXCoordinate = new HeaderField(181, FieldWidth.FourByte);
            // Ensemble Y coordinate.
            public static HeaderField EnsembleYCoordinate = new HeaderField(185, FieldWidth.FourByte);
            // Inline value.
            public static HeaderField Inline = new HeaderField(189, FieldWidth.FourByte);
            // Crossline value.
            public static HeaderField Crossline = new HeaderField(193, FieldWidth.FourByte);
            // Shot point number.
            public static HeaderField Shotpoint = new HeaderField(197, FieldWidth.FourByte);
            // Scalar to apply to shot point number.
            public static HeaderField ShotpointScalar = new HeaderField(201, FieldWidth.TwoByte);
            // Record time units (milliseconds or seconds).
            public static HeaderField TimeScalar = new HeaderField(215, FieldWidth.TwoByte);
        }
        #endregion

        /// <summary>
        /// DimensionUnknown is the last member, so a default Dimension value is Dimension2D, not
        /// unknown.
        /// </summary>
        public enum Dimension
        {
            [System.ComponentModel.Description("2D")]
            Dimension2D,
            [System.ComponentModel.Description("3D")]
            Dimension3D,
            [System.ComponentModel.Description("Unknown")]
            DimensionUnknown
        }


        // SEG-Y endianness.


        public enum Endian
        {
            /// <summary>
            /// This enum is distinct from SEGYReader.Endian; the two are not interchangeable
            /// without a conversion.
            /// </summary>
            LITTLE,
            BIG,
            // Byte-swapped against SEG-Y's big-endian order: little-endian.
            SBE = LITTLE
        }

    }

    // Filter class to be used with the SEGYFile class.
    // This is intended for speed, when the traces in the segy file are very large, allowing retrieval of only the required
    // numerical values leaving out the sample data.  
    public class SEGYFilter
    {
        // Each filter is a tuple of the key and the size of that key. (keys are lated in the trace header)
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>> Filters;

        // Both a scalar for the trace header and the byte-size of the key must be applied in calls to this class.  
        // The value is oriented as a 1D array, with the value index as the first kind of index, and the trace index as the 2nd index.
        public int[] Values;

        /// <summary>
        /// Filters must all be added before Allocate or AddTraceHeaders, because the value layout
        /// depends on the filter count.
        /// </summary>
        public SEGYFilter()
        {
            Filters = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>();
        }

        /// <summary>
        /// Returns the index of the new filter, which is the index argument later passed to
        /// GetValue.
        /// </summary>
        public int AddFilter(int pos, int bytes)
        {
            Filters.Add(new System.Collections.Generic.KeyValuePair<int, int>(pos, bytes));
            return Filters.Count - 1;
        }

        /// <summary>
        /// The enum value of pos is taken as the byte position.
        /// </summary>
        public int AddFilter(SEGYPos pos, int bytes)
        {
            var p = (int)pos;
            return AddFilter(p, bytes);
        }


        /// <summary>
        /// get a value from the values array by trace and index.
        /// </summary>
        /// <param name="trace">The trace number</param>
        /// <param name="index">the index of the metadata entry in the filter list</param>
        /// <returns>The value associated with the trace and index</returns>
        public int GetValue(long trace, int index)
        {

            int ic = Filters.Count;
            // Values are stored trace-major: with 3 filters, trace 2, index 1 is at 2 * 3 + 1 = 7.
            long i = trace * ic + index;
            return Values[i];
        }

        /// <summary>
        /// Reads the value at index and scales it by the value at scalar_index from the same trace,
        /// such as a coordinate and its coordinate scalar.
        /// </summary>
        public double GetScaledValue(long trace, int index, int scalar_index)
        { 
            double val = GetValueAsDouble(trace, index);
            int scale = GetValue(trace, scalar_index);          // GetValue returns an integer. The value may be fractional and indicate a denominator for a division operation, or always be a multiplier (as opposed to divisor)
            return ApplyScalar(val, scale);
        }

        // If scale is < -1, divide value by scale value, otherwise multiply.
        public static double ApplyScalar(double value, int scalar)
        {
            // Negative scalars below -1 divide and positive ones above 1 multiply; 0, 1 and -1
            // leave the value unchanged. For example 12345 with -100 gives 123.45.
            if(scalar < -1)
            {
                value /= -scalar;
            }
            else if(scalar > 1)
            {
                value *= scalar;
            }
            return value;
        }

        /// <summary>
        /// Get values as a double where needed.
        /// </summary>
        /// <param name="trace">Trace number</param>
        /// <param name="index">Index of value in the trace info</param>
        /// <returns>The metadata value as a double</returns>
        public double GetValueAsDouble(long trace, int index)
        {
            int ic = Filters.Count;
            return System.Convert.ToDouble(Values[trace * ic + index]);
        }


        /// <summary>
        /// Get values as a double where needed, applying a scalar at the same time.
        /// </summary>
        /// <param name="trace">Trace number</param>
        /// <param name="index">Index of value in the trace info</param>
        /// <returns>The metadata value as a double</returns>
        public double GetValueAsDouble(long trace, int index, int scalar)
        {
            // scalar is a literal scale factor here, not a filter index as in GetScaledValue.
            return(ApplyScalar(GetValueAsDouble(trace, index), scalar));
        }

        /// <summary>
        /// Set the size of the trace header in the values, and allocate space for it.
        /// </summary>
        /// <param name="number_of_traces">The number of traces.</param>
        public void Allocate(long number_of_traces)
        {
            // One int per filter per trace; with 4 filters and 1000 traces this is 4000 entries,
            // and any existing values are discarded.
            int ic = Filters.Count;
            Values = new int[ic * number_of_traces];
        }


        /// <summary>
        /// Returns the first filter with the given position, or -1 when none matches.
        /// </summary>
        public int IndexOfPosition(int pos)
        { 
            for(int i=0; i<Filters.Count; ++i)
            {
                if (Filters[i].Key == pos)
                    return i;
            }
            return -1;
        }

        public int IndexOfPosition(SEGYPos pos)
        {
            int r = System.Convert.ToInt32(pos);
            return IndexOfPosition(r);
        }
        // If the metadata for the values has already been read, and needs to be stored as a filter format, it can be added with this method.
        public void AddTraceHeaders(byte[][] traceHeaders, System.Func<byte[], int, int, int> fieldReader)
        {
            // Reallocates Values to fit exactly traceHeaders.Length traces, replacing any earlier
            // allocation.
            int size_tracedata = Filters.Count;

            Values = new int[traceHeaders.Length * size_tracedata];

            for (long j = 0; j < traceHeaders.Length; ++j)
            {
                var header = traceHeaders[j];

                for (int i = 0; i < size_tracedata; ++i)
                {
                    var (position,width) = Filters[i];
                    // fieldReader receives the header, the filter position and the filter width,
                    // and decides how position is interpreted.
                    var fieldVal = fieldReader.Invoke(header, position, width);
                    Values[j* size_tracedata + i] = fieldVal;
                }

            }
        }
    }
}
