#nullable enable

namespace Cyvelio
{
    /// <summary>
    /// Byte offsets of binary header fields counted from 1 across the file, which places them just
    /// past the 3200-byte textual header.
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
        Endianess = 3297,
        MajorSegyFormatRevisionNumber = 3501,
        MinorSegyFormatRevisionNumber = 3502,
        FixedLengthTraceFlag = 3503,
        NumberOfExtendedTextualFileRecords = 3505
    }

    public enum Endianness
    {
        [System.ComponentModel.Description("Big endian")] BigEndian,
        [System.ComponentModel.Description("Little endian")] LittleEndian
    }

    /// <summary>
    /// Codes follow the SEG-Y sample format numbering. Codes 13 and 14 are unassigned.
    /// </summary>
    public enum DataSampleFormatCode
    {
        [System.ComponentModel.Description("Unknown")] Unknown = 0,
        [System.ComponentModel.Description("IBM floating-point")] IBMFloat = 1,
        [System.ComponentModel.Description("32-bit signed integer")] Int32 = 2,
        [System.ComponentModel.Description("16-bit signed integer")] Int16 = 3,
        [System.ComponentModel.Description("Fixed-point with gain (obsolete)")] FixedPoint = 4,
        [System.ComponentModel.Description("IEEE floating-point")] IEEEFloat = 5,
        [System.ComponentModel.Description("IEEE floating-point")] IEEEDouble = 6,
        [System.ComponentModel.Description("24-bit signed integer")] Int24 = 7,
        [System.ComponentModel.Description("8-bit signed integer")] Int8 = 8,
        [System.ComponentModel.Description("64-bit signed integer")] Int64 = 9,
        [System.ComponentModel.Description("32-bit unsigned integer")] UInt32 = 10,
        [System.ComponentModel.Description("16-bit unsigned integer")] UInt16 = 11,
        [System.ComponentModel.Description("64-bit unsigned integer")] UInt64 = 12,
        [System.ComponentModel.Description("24-bit unsigned integer")] UInt24 = 15,
        [System.ComponentModel.Description("8-bit unsigned integer")] UInt8 = 16,
    }

    /// <summary>
    /// Values are explicit codes, so do not renumber them.
    /// </summary>
    public enum DecimationType
    {
        LowPass = 100,
        WeightedAverage = 101,
        Average = 102,
        Median = 103,
        Minimum = 104,
        Maximum = 105,
        Decimate = 107,
        DecimateSkipNaN = 108,
        AllZero = 110,
        MostFrequent = 112,
        MostFrequentNon0 = 113,
        AverageNon0 = 114,
        DecimateAverage = Average
    }
}
