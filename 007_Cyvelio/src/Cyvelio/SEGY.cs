/*
 * Gathers the shared enums, small structs and delegates used by the SEG-Y import and volume
 * reading code. These cover byte positions of fields in the binary file header and in each trace
 * header, sample format codes, byte order, Z units and their dimension. They also cover options
 * for feature class type, decimation and finalization. The position enums hold 1-based byte
 * positions, written as a zero-based offset plus 1.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using Cyvelio.VolumeReader;
using MathNet.Numerics.LinearAlgebra.Double;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows;
using SysIOF = System.IO.File;
using ArcGIS.Core.Geometry;
using System.Dynamic;
using ArcGIS.Core.Data;

namespace Cyvelio
{
    /// <summary>
    /// The 3000 range holds time units and the 4000 range length units, matching the time and depth
    /// members of UnitDimension.
    /// </summary>
    public enum ZUnit
    {
        [System.ComponentModel.Description("milliseconds (ms)")]
        ms = 3001,
        [System.ComponentModel.Description("microseconds (us)")]
        us = 3002,
        [System.ComponentModel.Description("nanoseconds (ns)")]
        ns = 3003,
        [System.ComponentModel.Description("picoseconds (ps)")]
        ps = 3004,
        [System.ComponentModel.Description("meters (m)")]
        m = 4001,
        [System.ComponentModel.Description("centimeters (cm)")]
        cm = 4002,
        [System.ComponentModel.Description("millimeters (mm)")] 
        mm = 4003,
        [System.ComponentModel.Description("feet (ft)")]
        ft = 4004,
    }

    public enum UnitDimension
    {
       [System.ComponentModel.Description("Time")] time=2001,
       [System.ComponentModel.Description("Depth")] depth=2002, 
    }

    /// <summary>
    /// Value type with two trace indices, their ensemble numbers and a distance, all stored as
    /// 64-bit integers.
    /// </summary>
    internal struct EnsembleNumberDistance
    {
        public long trace0;
        public long trace1;
        public long number0;
        public long number1;
        public long distance;
    }

    /// <summary>
    /// Links one trace index to its map X and Y and its inline and crossline numbers.
    /// </summary>
    internal struct Survey3DPoint
    {
        public long trace;
        public double x;
        public double y;
        public int inline;
        public int crossline;
    }

    /// <summary>
    /// Each value is 3200 plus the 1-based position inside the 400-byte binary header, so it is a
    /// 1-based position in the file after the 3200-byte textual header. Example: SampleInterval is
    /// 3217, which is zero-based file offset 3216.
    /// </summary>
    public enum BinaryHeaderPos
    {
		JobIdNumber = 3200 + 1, 

		LineNumber = 3200 + 5, 

		ReelNumber = 3200 + 9, 
        
		NumberofDataTracesPerEnsemble = 3200 + 13, 
        
		NumberOfAuxiliaryTracesPerEnsemble = 3200 + 15, 
        
		SampleInterval = 3200 + 17,

		OriginalSampleInterval = 3200 + 19, 
        
		NumberOfSamplesPerTrace = 3200 + 21, 

		NumberOfSamplesPerTraceOrigFieldRecording = 3200 + 23, 
        
		DataSampleFormatCode = 3200 + 25, 

		EnsembleFold = 3200 + 27, 

		TraceSortingCode = 3200 + 29, 

		MeasurementSystem = 3200 + 55, //1=meters, 2=feet

		/// <summary>
		/// Position 3297 is the four-byte byte-order field that SEG-Y revision 2 added to the
		/// binary header.
		/// </summary>
		Endianess = 3200 + 97,

		/// <summary>
		/// The major and minor revision numbers are one byte each, at 3501 and 3502.
		/// </summary>
		MajorSegyFormatRevisionNumber = 3200 + 301,

		MinorSegyFormatRevisionNumber = 3200 + 302, //REV 2.1

		/// <summary>
		/// A nonzero flag means every trace has the same sample count, so trace offsets can be
		/// computed rather than found one by one.
		/// </summary>
		FixedLengthTraceFlag = 3200 + 303,
        
		/// <summary>
		/// Counts the 3200-byte extended textual records that follow the binary header, each of
		/// which moves the start of the first trace further on.
		/// </summary>
		NumberOfExtendedTextualFileRecords = 3200 + 305,
    }

    /// <summary>
    /// Each value is the zero-based offset inside a 240-byte trace header plus 1. Example: Inline
    /// is 189 and covers the four bytes at offsets 188 to 191.
    /// </summary>
    public enum SEGYPos
    {
        TraceSeqNumberWithinLine = 0 + 1,    
        TraceSeqNumberWithinFile = 4 + 1,    
        OriginalFieldRecordNumber = 8 + 1,   
        TraceWithinOriginalFieldRecord = 12 + 1, 
        EnergySourcePointNumber = 16 + 1,    
        EnsembleNumber = 20 + 1,             
        TraceNumberInEnsemble = 24 + 1,      
        TraceIdentificationCode = 28 + 1,   
        ElevationOfReceiverGroup = 40 + 1,   
        SurfaceElevationAtSourceLocation = 44 + 1,
        SourceDepthBelowSurface = 48 + 1,    
        SeismicDatumElevationAtReceiverGroup = 52 + 1,
        SeismicDatumElevationAtSource = 56 + 1,
        WaterColumnHeightAtSourceLocation = 60 + 1,
        WaterColumnHeightAtReceiverGroupLocation = 64 + 1,
        ElevationScalar = 68 + 1,
        /// <summary>
        /// In SEG-Y a positive scalar multiplies and a negative one divides. A scalar of -100 with
        /// a stored X of 123456 gives 1234.56.
        /// </summary>
        CoordinateScalar = 70 + 1,
        SourceXCoordinate = 72 + 1,
        SourceYCoordinate = 76 + 1,
        GroupXCoordinate = 80 + 1,
        GroupYCoordinate = 84 + 1,
        CoordinateUnits = 88 + 1,
        LagTimeA = 104 + 1,
        LagTimeB = 106 + 1,
        DelayRecordingTime = 108 + 1,
        MuteTimeStart = 110 + 1,
        MuteTimeEnd = 112 + 1,
        NumberOfSamplesInThisTrace = 114 + 1,
        SampleIntervalForThisTrace = 116 + 1,
        YearDataRecorded = 156 + 1,
        DayOfYear = 158 + 1,
        HourOfDay = 160 + 1,
        MinuteOfHour = 162 + 1,
        SecondOfMinute = 164 + 1,
        TimeBasicCode = 166 + 1,
        TaperOverTravel = 178 + 1,
        /// <summary>
        /// Ensemble X and Y are scaled by CoordinateScalar in the same way as the source and group
        /// coordinates.
        /// </summary>
        EnsembleXCoordinate = 180 + 1,       
        EnsembleYCoordinate = 184 + 1,        
        Inline = 188 + 1,
        Crossline = 192 + 1,             
        Shotpoint = 196 + 1,    
        ShotpointScalar = 200 + 1,
        TimeScalar = 214 + 1,
        
    }

    /// <summary>
    /// Values equal the SEG-Y data sample format codes read from the DataSampleFormatCode binary
    /// header field. Codes 13 and 14 have no member, so casting them yields unnamed values.
    /// </summary>
    public enum DataSampleFormatCode
    {
        [System.ComponentModel.Description("Unknown")]
        Unknown = 0,
        [System.ComponentModel.Description("IBM floating-point")]
        IBMFloat = 1,
        [System.ComponentModel.Description("32-bit signed integer")]
        Int32 = 2,
        [System.ComponentModel.Description("16-bit signed integer")]
        Int16 = 3,
        [System.ComponentModel.Description("Fixed-point with gain (obsolete)")]
        FixedPoint = 4,
        [System.ComponentModel.Description("IEEE floating-point")]
        IEEEFloat = 5,
        [System.ComponentModel.Description("IEEE floating-point")]
        IEEEDouble = 6,
        [System.ComponentModel.Description("24-bit signed integer")]
        Int24 = 7,
        [System.ComponentModel.Description("8-bit signed integer")]
        Int8 = 8,
        [System.ComponentModel.Description("64-bit signed integer")]
        Int64 = 9,
        [System.ComponentModel.Description("32-bit unsigned integer")]
        UInt32 = 10,
        [System.ComponentModel.Description("16-bit unsigned integer")]
        UInt16 = 11,
        [System.ComponentModel.Description("64-bit unsigned integer")]
        UInt64 = 12,
        [System.ComponentModel.Description("24-bit unsigned integer")]
        UInt24 = 15,
        [System.ComponentModel.Description("8-bit unsigned integer")]
        UInt8 = 16
    }

    /// <summary>
    /// Big endian is 0, matching the SEG-Y default byte order.
    /// </summary>
    public enum Endianness
    {
        [System.ComponentModel.Description("Big endian")]
        BigEndian = 0x0000,
        [System.ComponentModel.Description("Little endian")]
        LittleEndian = 0x0001
    }

    public enum EnumFeatureClassType
    {
        POINT = 0,
        MULTIPOINT = 1,
        POLYLINE = 2,
        POLYGON = 3
    }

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
        AverageNon0 = 114
    }

    /// <summary>
    /// BuildDefault has the same value 3004 as BuildFull, so the two compare equal and ToString on
    /// that value may print either name.
    /// </summary>
    public enum FinalizeAction
    {
    Delete = 3001,
    Keep = 3002,
    BuildIncremental = 3003,
    BuildFull = 3004,
    BuildNoHistogram = 3005,
    BuildDefault = 3004
    } 

    // "The ProgessCallback function allows the interrupting and/or updating of the progress indicator.
    // The callback function will be called after each segment is processed.
    // Return TRUE if the process is to continue or FALSE if the process is to be halted."

    public delegate bool ProgressDelegate(long done, long total);

    /// <summary>
    /// Cdecl marshalling lets native code call back with done and total counts; it returns int
    /// rather than bool, so the native side receives an integer flag.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate int InteropProgressCallback(long done, long total);


    /// <summary>
    /// No explicit values are given, so ZGY is 0 and VDS is 1.
    /// </summary>
    public enum VolumeReaderType
    {
        ZGY,
        VDS
    }


    /// <summary>
    /// Takes a buffer, a start offset in it and a maximum byte count, and returns an int count, in
    /// the same shape as Stream.Read.
    /// </summary>
    public interface IRangeReader
    {
        int Read(byte[] buffer, int offset, int count);
    }


    public interface RasterReader
    {
        RawRasterData read(int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax);
    }
}
