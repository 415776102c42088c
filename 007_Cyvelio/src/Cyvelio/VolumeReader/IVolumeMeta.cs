using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;

namespace Cyvelio.VolumeReader
{
    /// <summary>
    /// Describes a seismic volume's geometry, units and value statistics.
    /// </summary>
    public interface IVolumeMeta
    {
        bool Is2D { get; }
        /// <summary>
        /// One entry per axis of the volume.
        /// </summary>
        long[] Size { get; }
        float[] DataRange { get; }
        SampleDataType DataType { get; }
        UnitDimension ZUnit { get; }
        string ZUnitName { get; }
        UnitDimension HUnit { get; }
        /// <summary>
        /// Multiplier from the stored Z unit to meters for depth or seconds for time.
        /// </summary>
        double ZUnitFactor { get; }     // factor of current in for conversion to m or meters in s
        /// <summary>
        /// Multiplier from the stored horizontal unit to meters.
        /// </summary>
        double HUnitFactor { get; }     // factor of current in for conversion to m or meters in s
        float ZStart { get; }
        float ZInc { get; }
        /// <summary>
        /// Inline and crossline label of the first trace on each axis.
        /// </summary>
        float[] AnnotationStart { get; }
        /// <summary>
        /// Label step per index along each axis.
        /// </summary>
        float[] AnnotationInc { get; }
        // 2D array of length 4 rows are corner and 3 columns are [ north/inline, east/xline, depth ] key is [rowi][colj]
        double[][] Corners { get; }
        double[] Origin { get; }
        // 2D array of length 4 rows are corner and 3 columns are [i, j, k ]
        double[][] IndexCorners { get; }
        // 2D array of length 4 rows are corner and 3 columns are [inline, crossline, depth ]
        double[][] AnnotationCorners { get; }
        // [ blocki, blockj, blockk ]
        long[] BrickSize { get; }
        /// <summary>
        /// Number of levels of detail that can be passed to Read.
        /// </summary>
        int NLods { get; }
        string CRS { get; }
        /// <summary>
        /// IJK to CRS transformation.  Highly likely to not be a linear translation.
        /// </summary>
        double[] IndexToWorld(double[] input);
        Polygon liveTracePolygon(SpatialReference spatialReference);
        // histogram to estimate percentiles
        ISampleHistogram Histogram();
        ISampleStatistics Statistics();

        byte[] RawTextualHeader { get; }

        long FileSize { get; }
        string CompressionMethod { get; }

        /// <summary>
        /// Applies only when isUseNoDataValue is true.
        /// </summary>
        float NoDataValue { get; }
        bool isUseNoDataValue { get; }

        string InputFileName { get; }
    }
}
