/*
 * Gives SEG-Y header byte positions and code values. BinaryHeaderPos holds 1-based file offsets
 * into the binary header that follows the 3200-byte textual header. SEGYPos holds 1-based offsets
 * into each 240-byte trace header. The remaining enums label survey dimensionality, byte order,
 * sample format codes and coordinate formats.
 */
using System;

using System.ComponentModel;

namespace Cyvelio
{
    /// <summary>
    /// 3201 is the first byte after the 3200-byte textual header; positions step by 4 up to 3209
    /// for four-byte fields, then by 2 from 3213 to 3229 for two-byte fields.
    /// </summary>
    public enum BinaryHeaderPos
    {
        JobIdNumber = 3201,
        LineNumber = 3205,
        ReelNumber = 3209,
        NumberofDataTracesPerEnsemble = 3213,
        NumberOfAuxiliaryTracesPerEnsemble = 3215,
        SampleInterval = 3217,
        OriginalSampleInterval = 3219,
        NumberOfSamplesPerTrace = 3221,
        NumberOfSamplesPerTraceOrigFieldRecording = 3223,
        DataSampleFormatCode = 3225,
        EnsembleFold = 3227,
        TraceSortingCode = 3229,
        MeasurementSystem = 3255,
        /// <summary>
        /// Bytes 3297 to 3300 hold a fixed integer constant whose byte order, as read, reveals the
        /// file's endianness.
        /// </summary>
        Endianess = 3297,
        /// <summary>
        /// The major and minor revision numbers are single bytes at 3501 and 3502, which is why the
        /// next field starts at 3503.
        /// </summary>
        MajorSegyFormatRevisionNumber = 3501,
        MinorSegyFormatRevisionNumber = 3502,
        FixedLengthTraceFlag = 3503,
        NumberOfExtendedTextualFileRecords = 3505,
    }

    /// <summary>
    /// Positions count from 1 at the start of each trace header, so Inline at 189 is zero-based
    /// offset 188; a reader indexing a byte array from 0 must subtract 1.
    /// </summary>
    public enum SEGYPos
    {
        TraceSeqNumberWithinLine = 1,
        TraceSeqNumberWithinFile = 5,
        OriginalFieldRecordNumber = 9,
        TraceWithinOriginalFieldRecord = 13,
        EnergySourcePointNumber = 17,
        EnsembleNumber = 21,
        TraceNumberInEnsemble = 25,
        TraceIdentificationCode = 29,
        ElevationOfReceiverGroup = 41,
        SurfaceElevationAtSourceLocation = 45,
        SourceDepthBelowSurface = 49,
        SeismicDatumElevationAtReceiverGroup = 53,
        SeismicDatumElevationAtSource = 57,
        WaterColumnHeightAtSourceLocation = 61,
        WaterColumnHeightAtReceiverGroupLocation = 65,
        /// <summary>
        /// ElevationScalar and CoordinateScalar are two-byte scale factors; by SEG-Y convention a
        /// negative scalar divides the elevation or coordinate fields and a positive one multiplies
        /// them.
        /// </summary>
        ElevationScalar = 69,
        CoordinateScalar = 71,
        SourceXCoordinate = 73,
        SourceYCoordinate = 77,
        GroupXCoordinate = 81,
        GroupYCoordinate = 85,
        CoordinateUnits = 89,
        LagTimeA = 105,
        LagTimeB = 107,
        DelayRecordingTime = 109,
        MuteTimeStart = 111,
        MuteTimeEnd = 113,
        NumberOfSamplesInThisTrace = 115,
        SampleIntervalForThisTrace = 117,
        YearDataRecorded = 157,
        DayOfYear = 159,
        HourOfDay = 161,
        MinuteOfHour = 163,
        SecondOfMinute = 165,
        TimeBasicCode = 167,
        TaperOverTravel = 179,
        EnsembleXCoordinate = 181,

        EnsembleYCoordinate = 185,

        /// <summary>
        /// From 181 the fields are four bytes apart: ensemble X at 181, ensemble Y at 185, inline
        /// at 189, crossline at 193 and shotpoint at 197, followed by its scalar at 201.
        /// </summary>
        Inline = 189,

        Crossline = 193,

        Shotpoint = 197,

        ShotpointScalar = 201,

        TimeScalar = 215,

        // Longer names used by the scanner for the same byte positions
        TraceSequenceNumberWithinLineOrFile = TraceSeqNumberWithinLine,
        TraceSequenceNumberWithinSEGYFile = TraceSeqNumberWithinFile,
        TraceNumberWithinTheOriginalFieldRecord = TraceWithinOriginalFieldRecord,
        TraceNumberWithinEnsemble = TraceNumberInEnsemble,
        ReceiverGroupElevation = ElevationOfReceiverGroup,
        SourceDepthBelowTheSurface = SourceDepthBelowSurface,
        DatumElevationAtReceiverGroup = SeismicDatumElevationAtReceiverGroup,
        DatumElevationAtSourceLocation = SeismicDatumElevationAtSource,
        WaterDepthAtSourceLocation = WaterColumnHeightAtSourceLocation,
        WaterDepthAtReceiverGroupLocation = WaterColumnHeightAtReceiverGroupLocation,
        ElevationsScalar = ElevationScalar,
        XCoordinateOfEnergySourcePoint = SourceXCoordinate,
        YCoordinateOfEnergySourcePoint = SourceYCoordinate,
        XCoordinateOfGroup = GroupXCoordinate,
        YCoordinateOfGroup = GroupYCoordinate,
        TaperOverTravelTimeWhereTaper = TaperOverTravel,
        XCoordinateOfEnsembleMidpoint = EnsembleXCoordinate,
        YCoordinateOfEnsembleMidpoint = EnsembleYCoordinate,
        InlineNumber = Inline,
        CrosslineNumber = Crossline,
        ShotpointNumber = Shotpoint
    }

    public enum SeismicFeatureClassDomain
    {
        [Description("2D")]
        Seismic2DLine = 0,
        [Description("3D")]
        Seismic3DCube = 1
    }

    public enum Endianness
    {
        [Description("Big endian")]
        BigEndian = 0,
        [Description("Little endian")]
        LittleEndian = 1
    }

    /// <summary>
    /// Values match the SEG-Y binary-header sample format codes read at position 3225; codes 13 and
    /// 14 have no member, so casting them yields an unnamed value.
    /// </summary>
    public enum DataSampleFormatCode
    {
        [Description("Unknown")]
        Unknown = 0,
        [Description("IBM floating-point")]
        IBMFloat = 1,
        [Description("32-bit signed integer")]
        Int32 = 2,
        [Description("16-bit signed integer")]
        Int16 = 3,
        [Description("Fixed-point with gain (obsolete)")]
        FixedPoint = 4,
        [Description("IEEE floating-point")]
        IEEEFloat = 5,
        [Description("IEEE floating-point")]
        IEEEDouble = 6,
        [Description("24-bit signed integer")]
        Int24 = 7,
        [Description("8-bit signed integer")]
        Int8 = 8,
        [Description("64-bit signed integer")]
        Int64 = 9,
        [Description("32-bit unsigned integer")]
        UInt32 = 10,
        [Description("16-bit unsigned integer")]
        UInt16 = 11,
        [Description("64-bit unsigned integer")]
        UInt64 = 12,
        [Description("24-bit unsigned integer")]
        UInt24 = 15,
        [Description("8-bit unsigned integer")]
        UInt8 = 16,
    }

    /// <summary>
    /// Int32_0_1 and SegByte alias Integer (0), and Float aliases Float32, so these names are
    /// indistinguishable once stored.
    /// </summary>
    public enum CoordinateFormat
    {
        Integer = 0,
        IBMFloat = 1,        
        Float32 = 2,
        ION_ARC = 3,
        Float = Float32,
        Int32_0_1 = Integer,
        SegByte = Integer
    }
}
