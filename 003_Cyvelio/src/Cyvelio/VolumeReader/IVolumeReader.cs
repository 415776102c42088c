/*
 * Contracts for reading seismic volumes: an implementation that returns blocks of float samples by
 * start, size and lod. Metadata covers dimensions, units, geometry, histogram and statistics, the
 * live-trace polygon and no-data settings.
 */
using System;
using ArcGIS.Core.Geometry;

namespace Cyvelio.VolumeReader
{
	public enum SampleDataType
	{
		unknown = 1000,
		int8 =    1001,
		int16 =   1002,
		float32 = 1003
	}

	public interface IVolumeReaderImpl
	{
		/// <summary>
		/// start and size hold one entry per volume dimension, and the block comes back as a single
		/// flat float array.
		/// </summary>
		float[] Read(long[] start, long[] size, int lod);
		
		void Close();
	}

	public interface ISampleHistogram
	{
		long SampleCount { get; }
		double MinValue { get; }
		double MaxValue { get; }
		long[] Bins();
	}

	public interface ISampleStatistics
	{
		long Count { get;  }       // Count of samples total
		double Sum { get;  }       // Sum of samples    
		/// <summary>
		/// Sum and Ssq give the variance without a second pass over the data: Ssq/Count - Avg^2.
		/// For example, samples 1, 2, 3 give 14/3 - 4 ≈ 0.667.
		/// </summary>
		double Ssq { get;  }       // Sum of squares
		double MinValue { get;  }  // Min Sample Value
		double MaxValue { get;  }  // Max Sample Value
		double Avg { get;  }       // Mean sample Value
	}

	public interface IVolumeMeta
	{
		bool   Is2D               { get; }
		Int64[] Size              { get; }
		float[] DataRange         { get; }
		SampleDataType DataType   { get; }
		UnitDimension ZUnit       { get; }
		string ZUnitName          { get; }
		UnitDimension HUnit       { get; }
		double ZUnitFactor        { get; }
		double HUnitFactor        { get; }
		float  ZStart             { get; }
		float  ZInc               { get; }

		long[] BrickSize          { get; }
		int NLods                 { get; }

		ISampleHistogram Histogram();

		ArcGIS.Core.Geometry.Polygon liveTracePolygon(SpatialReference spatialReference, ILivetraceCalculator livetraceCalculator);

		ISampleStatistics Statistics(); 
							
		string CRS { get; }
		float[] AnnotationStart { get; }
		float[] AnnotationInc { get; }
		double[][] Corners { get; }
		double[] Origin { get; }
		double[][] IndexCorners { get; }
		double[][] AnnotationCorners { get; }

		double[] IndexToWorld(double[] input);
		byte[] RawTextualHeader { get; }
		long FileSize { get; }
		string CompressionMethod { get; }

		float NoDataValue        { get; }
		bool  isUseNoDataValue   { get; }
		string InputFileName     { get; }
	}
}
