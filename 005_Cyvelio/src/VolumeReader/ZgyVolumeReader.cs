using System;
using ArcGIS.Core.Geometry;
using Cyvelio.OpenVds;
using OpenZGY;

namespace Cyvelio.VolumeReader;

/// <summary>
/// ZGY reader: adapts OpenZGY.ZgyReader to the volume reader interfaces, as OpenVDSReader does for
/// the OpenVDS wrapper. Axes run inline, crossline, sample; the corners are the world positions of
/// (first inline, first crossline), (last, first), (first, last) and (last, last).
/// </summary>
public class ZgyVolumeReader : IVolumeReaderImpl, IVolumeMeta, IDisposable
{
    private readonly ZgyReader _reader;
    private float[] _dataRange;
    private ISampleHistogram _histogram;
    private ISampleStatistics _statistics;
    private ILivetraceCalculator _livetrace;

    /// <summary>
    /// Opens the volume at url (a path or file URL); ZGY takes no connection string.
    /// </summary>
    public ZgyVolumeReader(string url)
    {
        _reader = ZgyReader.open(url, null);
        URL = url;
    }

    public string URL { get; }

    public bool Is2D => false;

    public long[] Size => _reader.Size;

    /// <summary>
    /// ZGY keeps no value range, so the first use reads every sample for it.
    /// </summary>
    public float[] DataRange
    {
        get
        {
            if (_dataRange == null)
            {
                var range = new StatisticsFirstPass();
                for (int i = 0; i < Size[0]; i++)
                    range.Add(ReadInline(i));
                _dataRange = new[] { (float)range.MinValue, (float)range.MaxValue };
            }
            return _dataRange;
        }
    }

    public SampleDataType DataType =>
        Enum.TryParse<SampleDataType>(_reader.DataType, true, out var dataType) ? dataType : SampleDataType.unknown;

    public UnitDimension ZUnit =>
        Enum.TryParse<UnitDimension>(_reader.ZUnitDimension, true, out var unit) ? unit : UnitDimension.undefined;

    public string ZUnitName => _reader.ZUnitName;

    public UnitDimension HUnit =>
        Enum.TryParse<UnitDimension>(_reader.HUnitDimension, true, out var unit) ? unit : UnitDimension.undefined;

    public double ZUnitFactor => _reader.ZUnitFactor;

    public double HUnitFactor => _reader.HUnitFactor;

    public float ZStart => _reader.ZStart;

    public float ZInc => _reader.ZInc;

    public float[] AnnotationStart => _reader.AnnotationStart;

    public float[] AnnotationInc => _reader.AnnotationInc;

    public double[][] Corners => _reader.Corners;

    public double[] Origin => Corners[0];

    public double[][] IndexCorners => new[]
    {
        new double[] { 0, 0 }, new double[] { Size[0], 0 }, new double[] { 0, Size[1] }, new double[] { Size[0], Size[1] }
    };

    public double[][] AnnotationCorners
    {
        get
        {
            double inl0 = AnnotationStart[0], crl0 = AnnotationStart[1];
            double inl1 = inl0 + (Size[0] - 1) * AnnotationInc[0], crl1 = crl0 + (Size[1] - 1) * AnnotationInc[1];
            return new[] { new[] { inl0, crl0 }, new[] { inl1, crl0 }, new[] { inl0, crl1 }, new[] { inl1, crl1 } };
        }
    }

    public long[] BrickSize => _reader.BrickSize;

    public int NLods => _reader.NLods;

    public string CRS => "";

    /// <summary>
    /// World x, y of an (inline index, crossline index) pair, between the corners.
    /// </summary>
    public double[] IndexToWorld(double[] input)
    {
        var c = Corners;
        double fi = Size[0] > 1 ? input[0] / (Size[0] - 1) : 0;
        double fj = Size[1] > 1 ? input[1] / (Size[1] - 1) : 0;
        return new[]
        {
            c[0][0] + fi * (c[1][0] - c[0][0]) + fj * (c[2][0] - c[0][0]),
            c[0][1] + fi * (c[1][1] - c[0][1]) + fj * (c[2][1] - c[0][1])
        };
    }

    /// <summary>
    /// ZGY holds no SEG-Y textual header.
    /// </summary>
    public byte[] RawTextualHeader => Array.Empty<byte>();

    public long FileSize
    {
        get
        {
            var uri = new Uri(URL, UriKind.RelativeOrAbsolute);
            return new System.IO.FileInfo(uri.IsAbsoluteUri && uri.IsFile ? uri.LocalPath : URL).Length;
        }
    }

    /// <summary>
    /// The samples are stored uncompressed.
    /// </summary>
    public string CompressionMethod => "none";

    public float NoDataValue => float.NaN;

    public bool isUseNoDataValue => false;

    /// <summary>
    /// ZGY keeps no SEG-Y source name; the volume's own name stands for it.
    /// </summary>
    public string InputFileName => URL;

    public float[] Read(long[] start, long[] size, int lod) => _reader.Read(start, size, lod);

    private float[] ReadInline(int inline) =>
        _reader.Read(new long[] { inline, 0, 0 }, new long[] { 1, Size[1], Size[2] }, 0);

    public void setLiveTraceCalculator(ILivetraceCalculator livetraceCalculator)
    {
        _livetrace = livetraceCalculator;
        _livetrace.initialize(Size[0], Size[1]);
    }

    public Polygon liveTracePolygon(SpatialReference spatialReference)
    {
        var corners = Corners;
        return _livetrace.getPolygon(corners[0][0], corners[0][1], corners[1][0], corners[1][1], corners[2][0], corners[2][1],
            spatialReference);
    }

    /// <summary>
    /// One inline at a time, as OpenVDSReader streams a 3D volume; each inline also feeds the
    /// live-trace calculator when one is set.
    /// </summary>
    private void CalculateHistogramAndStatistics()
    {
        var samples = Size[0] * Size[1] * Size[2];
        var statistics = new Statistics(DataRange[0], DataRange[1], samples);
        var histogram = new AdaptiveSampleHistogram((int)samples, DataRange[0], DataRange[1]);
        for (int i = 0; i < Size[0]; i++)
        {
            var data = ReadInline(i);
            histogram.Add(data);
            statistics.Add(data);
            _livetrace?.AddCol(i, (int)Size[1], (int)Size[2], data);
        }
        if (statistics.Count == 0)
            throw new Exception("No valid samples read from ZGY file");
        _statistics = statistics;
        _histogram = histogram;
    }

    public ISampleHistogram Histogram()
    {
        if (_histogram == null)
            CalculateHistogramAndStatistics();
        return _histogram;
    }

    public ISampleStatistics Statistics()
    {
        if (_statistics == null)
            CalculateHistogramAndStatistics();
        return _statistics;
    }

    public void Close()
    {
        _reader.Close();
    }

    public void Dispose()
    {
        Close();
    }
}
