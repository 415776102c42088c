/*
 * Describes a seismic volume's metadata. It covers the 2D flag, per-axis sizes, data range and
 * sample type, vertical and horizontal units with their factors, and Z and annotation starts and
 * increments. It also gives world, index and annotation corners, brick size and level-of-detail
 * count. It offers histogram and statistics objects, a CRS string, an index-to-world mapping, the
 * raw textual header, file size, compression, no-data handling and the input file name.
 */
using ArcGIS.Core.Geometry;

namespace Cyvelio.VolumeReader;

public interface IVolumeMeta
{
    bool Is2D { get; }
    long[] Size { get; }

    float[] DataRange { get; }
    SampleDataType DataType { get; }

    UnitDimension ZUnit { get; }
    string ZUnitName { get; }

    UnitDimension HUnit { get; }
    double ZUnitFactor { get; }
    double HUnitFactor { get; }

    float ZStart { get; }
    float ZInc { get; }

    float[] AnnotationStart { get; }
    float[] AnnotationInc { get; }
    double[][] Corners { get; }
    double[] Origin { get; }
    double[][] IndexCorners { get; }
    double[][] AnnotationCorners { get; }

    long[] BrickSize { get; }

    int NLods { get; }

    ISampleHistogram Histogram();

    void setLiveTraceCalculator(ILivetraceCalculator livetraceCalculator);

    Polygon liveTracePolygon(SpatialReference spatialReference);

    ISampleStatistics Statistics();

    string CRS { get; }

    double[] IndexToWorld(double[] input);

    byte[] RawTextualHeader { get; }

    long FileSize { get; }
    string CompressionMethod { get; }

    float NoDataValue { get; }
    bool isUseNoDataValue { get; }

    string InputFileName { get; }
}
