/*
 * Turns the 240-byte header in front of each SEG-Y trace into a dictionary from field name to
 * numeric value. The constructor reads the revision bytes of the binary file header once. From
 * them it fixes which of two field tables the instance uses for its whole life. Read then loads
 * one header at a caller-given byte offset, reverses each field's bytes and decodes every field of
 * that table in turn. The two tables give the same size and position to every field they share, so
 * a key present in both resolves the same way under either revision. The file also declares
 * CollationOffset, a struct whose fields all start at -1.
 */
using System;
using Cyvelio.SegySDK.FileIO;
using System.Collections.Generic;

namespace Cyvelio.SegySDK.SegyIO
{
    /// <summary>
    /// One instance is bound to one reader. That reader serves a two-byte read at position 3500
    /// during construction and a 240-byte read on every Read call.
    /// </summary>
    public class SegyTraceHeader
    {
        /// <summary>
        /// Used by both the constructor's revision check and every later Read, and assigned only in
        /// the constructor.
        /// </summary>
        private FileReader _reader;
        /// <summary>
        /// The field table picked by the constructor. Each entry carries a key, a byte length and a
        /// 1-based byte position within the header, and Read walks the entries in list order.
        /// </summary>
        private List<TraceHeaderField> _headerFields;
        /// <summary>
        /// Set to true in the constructor and assigned nowhere else in this class, so every Read
        /// reverses each field's bytes to undo the big-endian order SEG-Y headers use.
        /// </summary>
        private bool IsByteSwapped { get; set; }

        /// <summary>
        /// Construction does file I/O right away, so the reader must already be open on the file.
        /// An instance never re-reads the revision; a new instance is needed for another file.
        /// </summary>
        public SegyTraceHeader(FileReader reader)
        {
            _reader = reader;
            // This must be true before any Read. Without the reversal, BitConverter on a
            // little-endian machine would read the file bytes 00 00 00 0A as 167772160 instead of
            // 10.
            IsByteSwapped = true;
            // Revision 0 selects the shorter Rev0 table. Any other returned value, not only 1,
            // selects the Rev1 table.
            var segyVersion = GetSegyVersion(reader);
            if (segyVersion == 0)
            {
                _headerFields = GetTraceHeaderFieldsRev0();
            }
            else 
            {
                _headerFields = GetTraceHeaderFieldsRev1();
            }            
        }

        /// <summary>
        /// Reads one trace header starting at traceOffset, the absolute byte position of the
        /// header; the callers here use 3600 for the first trace, just after the 3200-byte textual
        /// and 400-byte binary headers. Each table entry is copied out, byte-reversed, converted to
        /// a signed integer and stored as a double under its key. The result therefore has exactly
        /// one entry per table entry. Two entries with the same key would make Dictionary.Add
        /// throw; the tables shown have distinct keys.
        /// </summary>
        public Dictionary<string, double> Read(long traceOffset)
        {
            // A single load covers every field, since every field in both tables ends at or before
            // byte 240 of the header.
            var buffer = _reader.Load(traceOffset, 240);
            var result = new Dictionary<string, double>();

            foreach (var traceHeaderField in _headerFields)
            {
                // A fresh array is needed for each field, because Array.Reverse works in place and
                // BitConverter reads from index 0.
                var dest = new byte[traceHeaderField.Length];
                // Table positions are 1-based, hence the -1. For example, InlineNumber at 189 with
                // length 4 copies buffer[188] through buffer[191].
                Array.Copy(buffer, traceHeaderField.Offset - 1, dest, 0, traceHeaderField.Length);
                if (IsByteSwapped)
                {
                    // Puts the bytes low-byte-first, the order BitConverter reads on a
                    // little-endian host. For example, 00 00 00 0A becomes 0A 00 00 00 and decodes
                    // as 10.
                    Array.Reverse(dest);
                }
                // Only the length chooses the conversion: four bytes are read as Int32 and any
                // other length as Int16. Both widen to double without loss when added to the
                // result.
                if (traceHeaderField.Length == 4)
                {
                    var val = BitConverter.ToInt32(dest);
                    result.Add(traceHeaderField.Key, val);
                }
                else
                {
                    // Two-byte fields therefore land in the range -32768 to 32767.
                    var val = BitConverter.ToInt16(dest);
                    result.Add(traceHeaderField.Key, val);
                }
            }
            // Each call builds a new dictionary, so later calls never change a result the caller
            // already holds.
            return result;
        }

        //Gets segy revision, 0 for rev0
        private int GetSegyVersion(FileReader reader) 
        {
            //Segy revision is located at byte 3501 and 3502 in binary file.
            const int segyRevBytePosition = 3500;
            const int segyRevBytesLength = 2;
            // Reads the two bytes at 0-based positions 3500 and 3501, inside the binary header
            // that spans bytes 3200 to 3599.
            var fileBuffer = reader.Load(segyRevBytePosition, segyRevBytesLength);
            // If no valid segy revision is reported then revision rev0 is used as default.             
            if (fileBuffer[0] == 0 && fileBuffer[1] == 0) 
            {
                return 0;
            }
            // Two nonzero bytes are also treated as revision 0, so a pair such as 01 01 does not
            // select the Rev1 table.
            if (fileBuffer[0] != 0 && fileBuffer[1] != 0)
            {
                return 0;
            }
            // This point is reached only when exactly one byte is nonzero, and that byte's value
            // becomes the revision. For example, 01 00 returns 1 and 00 02 returns 2. Because only
            // one byte is kept, the result is at most 255.
            if (fileBuffer[0] != 0 || fileBuffer[1] != 0)
            {
                return fileBuffer[0] != 0 ? fileBuffer[0] : fileBuffer[1];
            }
            return 0;
        }

        /// <summary>
        /// Field table for any nonzero revision. It holds every Rev0 entry at the same position,
        /// plus the fields at bytes 181 to 188 and 197 to 232, ending with SourceMeasurementUnit at
        /// 231 to 232; bytes 233 to 240 are not decoded. Entries with an extra name before the
        /// unit, such as ScalarForElevations, name another field of this same table. Read does not
        /// apply that scalar, so such values come back exactly as stored.
        /// </summary>
        private List<TraceHeaderField> GetTraceHeaderFieldsRev1()
        {
            return new List<TraceHeaderField>
            {
                new TraceHeaderField("TraceSequenceLine", "", HeaderDataFormat.Integer, 4, 1, "Unitless"),
                new TraceHeaderField("TraceSequenceFile", "", HeaderDataFormat.Integer, 4, 5, "Unitless"),
                new TraceHeaderField("FieldRecordNumber", "", HeaderDataFormat.Integer, 4, 9, "Unitless"),
                new TraceHeaderField("TraceNumberField", "", HeaderDataFormat.Integer, 4, 13, "Unitless"),
                new TraceHeaderField("EnergySourcePointNumber", "", HeaderDataFormat.Integer, 4, 17, "Unitless"),
                new TraceHeaderField("EnsembleNumber", "", HeaderDataFormat.Integer, 4, 21, "Unitless"),
                new TraceHeaderField("TraceNumberEnsemble", "", HeaderDataFormat.Integer, 4, 25, "Unitless"),
                new TraceHeaderField("TraceIdentificationCode", "", HeaderDataFormat.Integer, 2, 29, "Unitless"),
                new TraceHeaderField("NumberVerticallySummedTraces", "", HeaderDataFormat.UnsignedInt, 2, 31, "Unitless"),
                new TraceHeaderField("NumberHorizontallyStackedTraces", "", HeaderDataFormat.UnsignedInt, 2, 33, "Unitless"),
                new TraceHeaderField("DataUse", "", HeaderDataFormat.Integer, 2, 35, "Unitless"),
                new TraceHeaderField("Offset", "", HeaderDataFormat.Integer, 4, 37, "m"),
                new TraceHeaderField("ReceiverGroupElevation", "", HeaderDataFormat.Integer, 4, 41, "ScalarForElevations", "m"),
                new TraceHeaderField("SurfaceElevationAtSource", "", HeaderDataFormat.Integer, 4, 45, "ScalarForElevations", "m"),
                new TraceHeaderField("SourceDepthBelowSurface", "", HeaderDataFormat.Integer, 4, 49, "ScalarForElevations", "m"),
                new TraceHeaderField("DatumElevationAtReceiverGroup", "", HeaderDataFormat.Integer, 4, 53, "ScalarForElevations", "m"),
                new TraceHeaderField("DatumElevationAtSource", "", HeaderDataFormat.Integer, 4, 57, "ScalarForElevations", "m"),
                new TraceHeaderField("WaterDepthAtSource", "", HeaderDataFormat.Integer, 4, 61, "ScalarForElevations", "m"),
                new TraceHeaderField("WaterDepthArtReceiverGroup", "", HeaderDataFormat.Integer, 4, 65, "ScalarForElevations", "m"),
                new TraceHeaderField("ScalarForElevations", "", HeaderDataFormat.Integer, 2, 69, "Unitless"),
                new TraceHeaderField("ScalarForCoordinates", "", HeaderDataFormat.Integer, 2, 71, "Unitless"),
                new TraceHeaderField("SourceCoordinateX", "", HeaderDataFormat.Integer, 4, 73, "ScalarForCoordinates", "m"),
                new TraceHeaderField("SourceCoordinateY", "", HeaderDataFormat.Integer, 4, 77, "ScalarForCoordinates", "m"),
                new TraceHeaderField("ReceiverCoordinateX", "", HeaderDataFormat.Integer, 4, 81, "ScalarForCoordinates", "m"),
                new TraceHeaderField("ReceiverCoordinateY", "", HeaderDataFormat.Integer, 4, 85, "ScalarForCoordinates", "m"),
                new TraceHeaderField("CoordinateUnits", "", HeaderDataFormat.Integer, 2, 89, "Unitless"),
                new TraceHeaderField("WeatheringVelocity", "", HeaderDataFormat.Integer, 2, 91, "m/s"),
                new TraceHeaderField("SubweatheringVelocity", "", HeaderDataFormat.Integer, 2, 93, "m/s"),
                new TraceHeaderField("UpholeTimeSource", "", HeaderDataFormat.Integer, 2, 95, "TimeScalar", "us"),
                new TraceHeaderField("UpholeTimeReceiverGroup", "", HeaderDataFormat.Integer, 2, 97, "TimeScalar", "us"),
                new TraceHeaderField("StaticCorrectionSource", "", HeaderDataFormat.Integer, 2, 99, "TimeScalar", "ms"),
                new TraceHeaderField("StaticCorrectionReceiverGroup", "", HeaderDataFormat.Integer, 2, 101, "TimeScalar", "ms"),
                new TraceHeaderField("TotalStaticApplied", "", HeaderDataFormat.Integer, 2, 103, "TimeScalar", "ms"),
                new TraceHeaderField("HeaderToTimeBreakLagTime", "", HeaderDataFormat.Integer, 2, 105, "TimeScalar", "ms"),
                new TraceHeaderField("TimeBreakToShotLagTime", "", HeaderDataFormat.Integer, 2, 107, "TimeScalar", "ms"),
                new TraceHeaderField("ShotToRecordingLagTime", "", HeaderDataFormat.Integer, 2, 109, "TimeScalar", "ms"),
                new TraceHeaderField("MuteTimeStart", "", HeaderDataFormat.Integer, 2, 111, "TimeScalar", "ms"),
                new TraceHeaderField("MuteTimeEnd", "", HeaderDataFormat.Integer, 2, 113, "TimeScalar", "ms"),
                new TraceHeaderField("SamplesPerTrace", "", HeaderDataFormat.UnsignedInt, 2, 115, "Unitless"),
                new TraceHeaderField("SampleInterval", "", HeaderDataFormat.UnsignedInt, 2, 117, "us"),
                new TraceHeaderField("GainTypeInstrument", "", HeaderDataFormat.Integer, 2, 119, "Unitless"),
                new TraceHeaderField("GainConstantInstrument", "", HeaderDataFormat.Integer, 2, 121, "Unitless"),
                new TraceHeaderField("GainInstrumentInitial", "", HeaderDataFormat.Integer, 2, 123, "Unitless"),
                new TraceHeaderField("Correlated", "", HeaderDataFormat.Integer, 2, 125, "Unitless"),
                new TraceHeaderField("SweepFrequencyStart", "", HeaderDataFormat.Integer, 2, 127, "Hz"),
                new TraceHeaderField("SweepFrequencyEnd", "", HeaderDataFormat.Integer, 2, 129, "Hz"),
                new TraceHeaderField("SweepLength", "", HeaderDataFormat.Integer, 2, 131, "ms"),
                new TraceHeaderField("SweepType", "", HeaderDataFormat.Integer, 2, 133, "Unitless"),
                new TraceHeaderField("SweepTraceTaperLengthStart", "", HeaderDataFormat.Integer, 2, 135, "ms"),
                new TraceHeaderField("SweepTraceTaperLengthEnd", "", HeaderDataFormat.Integer, 2, 137, "ms"),
                new TraceHeaderField("TaperType", "", HeaderDataFormat.Integer, 2, 139, "Unitless"),
                new TraceHeaderField("AliasFilterFrequency", "", HeaderDataFormat.Integer, 2, 141, "Hz"),
                new TraceHeaderField("AliasFilterSlope", "", HeaderDataFormat.Integer, 2, 143, "Hz"),
                new TraceHeaderField("NotchFilterFrequency", "", HeaderDataFormat.Integer, 2, 145, "Hz"),
                new TraceHeaderField("NotchFilterSlope", "", HeaderDataFormat.Integer, 2, 147, "db/Octave"),
                new TraceHeaderField("LowCutFrequency", "", HeaderDataFormat.Integer, 2, 149, "Hz"),
                new TraceHeaderField("HighCutFrequency", "", HeaderDataFormat.Integer, 2, 151, "Hz"),
                new TraceHeaderField("LowCutSlope", "", HeaderDataFormat.Integer, 2, 153, "db/Octave"),
                new TraceHeaderField("HighCutSlope", "", HeaderDataFormat.Integer, 2, 155, "db/Octave"),
                new TraceHeaderField("Year", "", HeaderDataFormat.Integer, 2, 157, "Unitless"),
                new TraceHeaderField("DayOfYear", "", HeaderDataFormat.Integer, 2, 159, "Unitless"),
                new TraceHeaderField("Hour", "", HeaderDataFormat.Integer, 2, 161, "Unitless"),
                new TraceHeaderField("Minute", "", HeaderDataFormat.Integer, 2, 163, "Unitless"),
                new TraceHeaderField("Second", "", HeaderDataFormat.Integer, 2, 165, "Unitless"),
                new TraceHeaderField("TimeBasisCode", "", HeaderDataFormat.Integer, 2, 167, "Unitless"),
                new TraceHeaderField("TraceWeightingFactor", "", HeaderDataFormat.Integer, 2, 169, "Volt"),
                new TraceHeaderField("GeophoneGroupNumberOfRollSwitchP1", "", HeaderDataFormat.Integer, 2, 171, "Unitless"),
                new TraceHeaderField("GeophoneGroupNumberOfFirstTrace", "", HeaderDataFormat.Integer, 2, 173, "Unitless"),
                new TraceHeaderField("GeophoneGroupNumberOfLastTrace", "", HeaderDataFormat.Integer, 2, 175, "Unitless"),
                new TraceHeaderField("GapSize", "", HeaderDataFormat.Integer, 2, 177, "Unitless"),
                new TraceHeaderField("Overtravel", "", HeaderDataFormat.Integer, 2, 179, "Unitless"),
                new TraceHeaderField("XCoordinateEnsemble", "", HeaderDataFormat.Integer, 4, 181, "ScalarForCoordinates", "m"), 
                new TraceHeaderField("YCoordinateEnsemble", "", HeaderDataFormat.Integer, 4, 185, "ScalarForCoordinates", "m"),
                new TraceHeaderField("InlineNumber", "", HeaderDataFormat.Integer, 4, 189, "Unitless"),
                new TraceHeaderField("CrosslineNumber", "", HeaderDataFormat.Integer, 4, 193, "Unitless"),
                new TraceHeaderField("ShotpointNumber", "", HeaderDataFormat.Integer, 4, 197, "ScalarForShotpoint", "Unitless"),
                new TraceHeaderField("ScalarForShotpoint", "", HeaderDataFormat.Integer, 2, 201, "Unitless"),
                new TraceHeaderField("TraceUnitOfMeasure", "", HeaderDataFormat.Integer, 2, 203, "Unitless"),
                new TraceHeaderField("TransductionConstantMantisa", "", HeaderDataFormat.Integer, 4, 205, "Unitless"),
                new TraceHeaderField("TransductionConstantExponent", "", HeaderDataFormat.Integer, 2, 209, "Unitless"),
                new TraceHeaderField("TransductionUnits", "", HeaderDataFormat.Integer, 2, 211, "Unitless"),
                new TraceHeaderField("DeviceTraceId", "", HeaderDataFormat.Integer, 2, 213, "Unitless"),
                new TraceHeaderField("TimeScalar", "", HeaderDataFormat.Integer, 2, 215, "Unitless"),
                new TraceHeaderField("SourceType", "", HeaderDataFormat.Integer, 2, 217, "Unitless"),
                new TraceHeaderField("SourceEnergyDirectionMantissa", "", HeaderDataFormat.Integer, 4, 219, "Unitless"),
                new TraceHeaderField("SourceEnergyDirectionExponent", "", HeaderDataFormat.Integer, 2, 223, "Unitless"),
                new TraceHeaderField("SourceMeasurementMantissa", "", HeaderDataFormat.Integer, 4, 225, "Unitless"),
                new TraceHeaderField("SourceMeasurementExponent", "", HeaderDataFormat.Integer, 2, 229, "Unitless"),
                new TraceHeaderField("SourceMeasurementUnit", "", HeaderDataFormat.Integer, 2, 231, "Unitless"),
            };
        }
                /// <summary>
                /// Field table for revision 0. It matches Rev1 up to byte 180, then adds only
                /// InlineNumber at 189 and CrosslineNumber at 193; bytes 181 to 188 and 197 to 240
                /// are skipped. A dictionary built from this table has no key such as TimeScalar or
                /// ShotpointNumber, so indexing it by those names throws KeyNotFoundException.
                /// Every key that the callers in this code read is present in both tables.
                /// </summary>
                private List<TraceHeaderField> GetTraceHeaderFieldsRev0()
        {
            return new List<TraceHeaderField>
            {
                new TraceHeaderField("TraceSequenceLine", "", HeaderDataFormat.Integer, 4, 1, "Unitless"),
                new TraceHeaderField("TraceSequenceFile", "", HeaderDataFormat.Integer, 4, 5, "Unitless"),
                new TraceHeaderField("FieldRecordNumber", "", HeaderDataFormat.Integer, 4, 9, "Unitless"),
                new TraceHeaderField("TraceNumberField", "", HeaderDataFormat.Integer, 4, 13, "Unitless"),
                new TraceHeaderField("EnergySourcePointNumber", "", HeaderDataFormat.Integer, 4, 17, "Unitless"),
                new TraceHeaderField("EnsembleNumber", "", HeaderDataFormat.Integer, 4, 21, "Unitless"),
                new TraceHeaderField("TraceNumberEnsemble", "", HeaderDataFormat.Integer, 4, 25, "Unitless"),
                new TraceHeaderField("TraceIdentificationCode", "", HeaderDataFormat.Integer, 2, 29, "Unitless"),
                new TraceHeaderField("NumberVerticallySummedTraces", "", HeaderDataFormat.UnsignedInt, 2, 31, "Unitless"),
                new TraceHeaderField("NumberHorizontallyStackedTraces", "", HeaderDataFormat.UnsignedInt, 2, 33, "Unitless"),
                new TraceHeaderField("DataUse", "", HeaderDataFormat.Integer, 2, 35, "Unitless"),
                new TraceHeaderField("Offset", "", HeaderDataFormat.Integer, 4, 37, "m"),
                new TraceHeaderField("ReceiverGroupElevation", "", HeaderDataFormat.Integer, 4, 41, "ScalarForElevations", "m"),
                new TraceHeaderField("SurfaceElevationAtSource", "", HeaderDataFormat.Integer, 4, 45, "ScalarForElevations", "m"),
                new TraceHeaderField("SourceDepthBelowSurface", "", HeaderDataFormat.Integer, 4, 49, "ScalarForElevations", "m"),
                new TraceHeaderField("DatumElevationAtReceiverGroup", "", HeaderDataFormat.Integer, 4, 53, "ScalarForElevations", "m"),
                new TraceHeaderField("DatumElevationAtSource", "", HeaderDataFormat.Integer, 4, 57, "ScalarForElevations", "m"),
                new TraceHeaderField("WaterDepthAtSource", "", HeaderDataFormat.Integer, 4, 61, "ScalarForElevations", "m"),
                new TraceHeaderField("WaterDepthArtReceiverGroup", "", HeaderDataFormat.Integer, 4, 65, "ScalarForElevations", "m"),
                new TraceHeaderField("ScalarForElevations", "", HeaderDataFormat.Integer, 2, 69, "Unitless"),
                new TraceHeaderField("ScalarForCoordinates", "", HeaderDataFormat.Integer, 2, 71, "Unitless"),
                new TraceHeaderField("SourceCoordinateX", "", HeaderDataFormat.Integer, 4, 73, "ScalarForCoordinates", "m"),
                new TraceHeaderField("SourceCoordinateY", "", HeaderDataFormat.Integer, 4, 77, "ScalarForCoordinates", "m"),
                new TraceHeaderField("ReceiverCoordinateX", "", HeaderDataFormat.Integer, 4, 81, "ScalarForCoordinates", "m"),
                new TraceHeaderField("ReceiverCoordinateY", "", HeaderDataFormat.Integer, 4, 85, "ScalarForCoordinates", "m"),
                new TraceHeaderField("CoordinateUnits", "", HeaderDataFormat.Integer, 2, 89, "Unitless"),
                new TraceHeaderField("WeatheringVelocity", "", HeaderDataFormat.Integer, 2, 91, "m/s"),
                new TraceHeaderField("SubweatheringVelocity", "", HeaderDataFormat.Integer, 2, 93, "m/s"),
                new TraceHeaderField("UpholeTimeSource", "", HeaderDataFormat.Integer, 2, 95, "TimeScalar", "us"),
                new TraceHeaderField("UpholeTimeReceiverGroup", "", HeaderDataFormat.Integer, 2, 97, "TimeScalar", "us"),
                new TraceHeaderField("StaticCorrectionSource", "", HeaderDataFormat.Integer, 2, 99, "TimeScalar", "ms"),
                new TraceHeaderField("StaticCorrectionReceiverGroup", "", HeaderDataFormat.Integer, 2, 101, "TimeScalar", "ms"),
                new TraceHeaderField("TotalStaticApplied", "", HeaderDataFormat.Integer, 2, 103, "TimeScalar", "ms"),
                new TraceHeaderField("HeaderToTimeBreakLagTime", "", HeaderDataFormat.Integer, 2, 105, "TimeScalar", "ms"),
                new TraceHeaderField("TimeBreakToShotLagTime", "", HeaderDataFormat.Integer, 2, 107, "TimeScalar", "ms"),
                new TraceHeaderField("ShotToRecordingLagTime", "", HeaderDataFormat.Integer, 2, 109, "TimeScalar", "ms"),
                new TraceHeaderField("MuteTimeStart", "", HeaderDataFormat.Integer, 2, 111, "TimeScalar", "ms"),
                new TraceHeaderField("MuteTimeEnd", "", HeaderDataFormat.Integer, 2, 113, "TimeScalar", "ms"),
                new TraceHeaderField("SamplesPerTrace", "", HeaderDataFormat.UnsignedInt, 2, 115, "Unitless"),
                new TraceHeaderField("SampleInterval", "", HeaderDataFormat.UnsignedInt, 2, 117, "us"),
                new TraceHeaderField("GainTypeInstrument", "", HeaderDataFormat.Integer, 2, 119, "Unitless"),
                new TraceHeaderField("GainConstantInstrument", "", HeaderDataFormat.Integer, 2, 121, "Unitless"),
                new TraceHeaderField("GainInstrumentInitial", "", HeaderDataFormat.Integer, 2, 123, "Unitless"),
                new TraceHeaderField("Correlated", "", HeaderDataFormat.Integer, 2, 125, "Unitless"),
                new TraceHeaderField("SweepFrequencyStart", "", HeaderDataFormat.Integer, 2, 127, "Hz"),
                new TraceHeaderField("SweepFrequencyEnd", "", HeaderDataFormat.Integer, 2, 129, "Hz"),
                new TraceHeaderField("SweepLength", "", HeaderDataFormat.Integer, 2, 131, "ms"),
                new TraceHeaderField("SweepType", "", HeaderDataFormat.Integer, 2, 133, "Unitless"),
                new TraceHeaderField("SweepTraceTaperLengthStart", "", HeaderDataFormat.Integer, 2, 135, "ms"),
                new TraceHeaderField("SweepTraceTaperLengthEnd", "", HeaderDataFormat.Integer, 2, 137, "ms"),
                new TraceHeaderField("TaperType", "", HeaderDataFormat.Integer, 2, 139, "Unitless"),
                new TraceHeaderField("AliasFilterFrequency", "", HeaderDataFormat.Integer, 2, 141, "Hz"),
                new TraceHeaderField("AliasFilterSlope", "", HeaderDataFormat.Integer, 2, 143, "Hz"),
                new TraceHeaderField("NotchFilterFrequency", "", HeaderDataFormat.Integer, 2, 145, "Hz"),
                new TraceHeaderField("NotchFilterSlope", "", HeaderDataFormat.Integer, 2, 147, "db/Octave"),
                new TraceHeaderField("LowCutFrequency", "", HeaderDataFormat.Integer, 2, 149, "Hz"),
                new TraceHeaderField("HighCutFrequency", "", HeaderDataFormat.Integer, 2, 151, "Hz"),
                new TraceHeaderField("LowCutSlope", "", HeaderDataFormat.Integer, 2, 153, "db/Octave"),
                new TraceHeaderField("HighCutSlope", "", HeaderDataFormat.Integer, 2, 155, "db/Octave"),
                new TraceHeaderField("Year", "", HeaderDataFormat.Integer, 2, 157, "Unitless"),
                new TraceHeaderField("DayOfYear", "", HeaderDataFormat.Integer, 2, 159, "Unitless"),
                new TraceHeaderField("Hour", "", HeaderDataFormat.Integer, 2, 161, "Unitless"),
                new TraceHeaderField("Minute", "", HeaderDataFormat.Integer, 2, 163, "Unitless"),
                new TraceHeaderField("Second", "", HeaderDataFormat.Integer, 2, 165, "Unitless"),
                new TraceHeaderField("TimeBasisCode", "", HeaderDataFormat.Integer, 2, 167, "Unitless"),
                new TraceHeaderField("TraceWeightingFactor", "", HeaderDataFormat.Integer, 2, 169, "Volt"),
                new TraceHeaderField("GeophoneGroupNumberOfRollSwitchP1", "", HeaderDataFormat.Integer, 2, 171, "Unitless"),
                new TraceHeaderField("GeophoneGroupNumberOfFirstTrace", "", HeaderDataFormat.Integer, 2, 173, "Unitless"),
                new TraceHeaderField("GeophoneGroupNumberOfLastTrace", "", HeaderDataFormat.Integer, 2, 175, "Unitless"),
                new TraceHeaderField("GapSize", "", HeaderDataFormat.Integer, 2, 177, "Unitless"),
                new TraceHeaderField("Overtravel", "", HeaderDataFormat.Integer, 2, 179, "Unitless"),
                new TraceHeaderField("InlineNumber", "", HeaderDataFormat.Integer, 4, 189, "Unitless"),
                new TraceHeaderField("CrosslineNumber", "", HeaderDataFormat.Integer, 4, 193, "Unitless"),                
            };
        }
    }
    
    /// <summary>
    /// Every field starts at -1 when the struct is built with new CollationOffset(). Values made
    /// with default(CollationOffset), and array elements, skip that constructor and hold 0 instead.
    /// </summary>
    public struct CollationOffset
    {
        public int CoordinateScalar;
        public int Tofs;
        public int SampleRate;

        private int SampleCount;
        private int TraceWeightingFactor;        

        private int InlineNo;
        private int CrosslineNo;
        private int SourceXCoordinate;
        private int SourceYCoordinate;
        /// <summary>
        /// A parameterless constructor on a struct requires C# 10 or later.
        /// </summary>
        public CollationOffset()
        {
            CoordinateScalar = -1;
            Tofs = -1;
            SampleRate = -1;            
            SampleCount = -1;
            TraceWeightingFactor = -1;            
            InlineNo = -1;
            CrosslineNo = -1;
            SourceXCoordinate = -1;
            SourceYCoordinate = -1;
        }
    }
}
