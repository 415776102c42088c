/*
 * Shared contracts and enums for seismic volume handling: a calculator that builds a live-trace
 * polygon from grid data, byte and raster readers, progress callbacks for native and managed code,
 * unit and format codes, SEG-Y trace-header positions and a survey point record. Description
 * attributes supply display text for enum members. Explicit numbers fix each member's integer
 * value regardless of declaration order.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ArcGIS.Core.Geometry;

namespace Cyvelio
{
	public interface ILivetraceCalculator
	{
		void AddTimeslice(int NCols, int NRows, float[] data);
		void AddCol(int ColNr, int NRows, int Nsamples, float[] data);
		/// <summary>
		/// Takes three grid corners in world coordinates (the origin, the end of the first row and
		/// the end of the first column) and the spatial reference for the returned polygon.
		/// </summary>
		Polygon getPolygon(double origoX, double origoY, double endFirstRowX, double endFirstRowY, double endFirstColX, double endFirstColY, SpatialReference sref);
	}

	public interface IRangeReader
	{
		int Read(byte[] buffer, int offset, int count);
	}

	/// <summary>
	/// Cdecl lets native code call this delegate through a function pointer; the managed delegate
	/// must stay referenced while native code holds that pointer, or the garbage collector may
	/// reclaim it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate int InteropProgressCallback(long done, long total);

	public delegate bool ProgressDelegate(long done, long total);
	
	public interface RasterReader
	{
		RawRasterData read(
			int width,      int height,
			int traceMin,   int traceMax,
			int sampleMin,  int sampleMax);
	}

	public enum UnitDimension
	{
		[Description("Time")] time    = 2001,
		[Description("Depth")] depth   = 2002
	}

	public enum ZUnit
	{
		/// <summary>
		/// Time units use the 3000s and length units the 4000s, so the thousands digit separates
		/// the kinds, e.g. 4004 / 1000 = 4 for feet.
		/// </summary>
		[Description("milliseconds (ms)")] ms = 3001,
		[Description("microseconds (us)")] us = 3002,
		[Description("nanoseconds (ns)")]  ns = 3003,
		[Description("picoseconds (ps)")]  ps = 3004,
		[Description("meters (m)")]        m  = 4001,
		[Description("centimeters (cm)")]  cm = 4002,
		[Description("millimeters (mm)")]  mm = 4003,
		[Description("feet (ft)")]         ft = 4004
	}

	public enum SeismicFeatureClassDomain
	{
		[Description("2D")]  Seismic2DLine = 0,
		[Description("3D")] Seismic3DCube = 1,
	}

	public enum VolumeReaderType
	{
		ZGY = 0,
		VDS = 1
	}

	public enum LogCategory
	{
		Continous = 0,
		Discrete = 1,
		Unknown = 2
	};
	public enum LogDataMeasurementDataType
	{
		Numeric = 0,
		String = 1
	};

	public struct SREF
	{
		public int wkid;
	};

	/// <summary>
	/// Each value is a 1-based byte position in the 240-byte SEG-Y trace header; where fields are
	/// adjacent, the gap to the next member is the field width, e.g. CoordinateScalar 71 to
	/// SourceXCoordinate 73 gives a 2-byte field.
	/// </summary>
	public enum SEGYPos
	{
		TraceSeqNumberWithinLine =                1,
		TraceSeqNumberWithinFile =                5,
		OriginalFieldRecordNumber =               9,
		TraceWithinOriginalFieldRecord =          13,
		EnergySourcePointNumber =                 17,
		EnsembleNumber =                          21,
		TraceNumberInEnsemble =                   25,
		TraceIdentificationCode =                 29,
		ElevationOfReceiverGroup =                41,
		SurfaceElevationAtSourceLocation =        45,
		SourceDepthBelowSurface =                 49,
		SeismicDatumElevationAtReceiverGroup =    53,
		SeismicDatumElevationAtSource =           57,
		WaterColumnHeightAtSourceLocation =       61,
		WaterColumnHeightAtReceiverGroupLocation= 65,
		ElevationScalar =                         69,
		CoordinateScalar =                        71,
		SourceXCoordinate =                       73,
		SourceYCoordinate =                       77,
		GroupXCoordinate =                        81,
		GroupYCoordinate =                        85,
		CoordinateUnits =                         89,
		LagTimeA =                                105,
		LagTimeB =                                107,
		DelayRecordingTime =                      109,
		MuteTimeStart =                           111,
		MuteTimeEnd =                             113,
		NumberOfSamplesInThisTrace =              115,
		SampleIntervalForThisTrace =              117,
		YearDataRecorded =                        157,
		DayOfYear =                               159,
		HourOfDay =                               161,
		MinuteOfHour =                            163,
		SecondOfMinute =                          165,
		TimeBasicCode =                           167,
		TaperOverTravel =                         179,
		EnsembleXCoordinate =                     181,
		EnsembleYCoordinate =                     185,
		Inline =                                  189,
		Crossline =                               193,
		Shotpoint =                               197,
		ShotpointScalar =                         201,
		TimeScalar =                              215
	}

	/// <summary>
	/// With no access modifier this struct is internal; it links a trace index to its world x/y
	/// position and inline/crossline numbers.
	/// </summary>
	struct Survey3DPoint
	{
		public long trace;
		public double x;
		public double y;
		public int inline;
		public int crossline;
	}
}
