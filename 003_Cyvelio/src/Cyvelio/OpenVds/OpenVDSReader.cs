/*
 * Opens an OpenVDS volume through OpenVDSWrapper and serves its geometry, annotation, units and
 * samples to the volume reader interfaces, querying the wrapper again on most accesses. The
 * constructor resolves a connection string for non-file URLs. Histogram and statistics are
 * computed together on first request and then cached: a 2D section gets two passes over one read,
 * a 3D volume is scanned slab by slab. Read maps a request at any level of detail onto a stored
 * level and subsamples when the two differ.
 */
using System;
using System.Linq;
using ArcGIS.Core.Geometry;
using CyvelioOpenVDSManaged;
using Cyvelio.VolumeReader;

namespace Cyvelio.OpenVds;

public class OpenVDSError : System.ApplicationException
{
    protected internal OpenVDSError(string message) : base(message)
    {
    }

    /// <summary>
    /// Only the exact, case-sensitive type name "OpenVDSInternalError" gives an
    /// OpenVDSInternalError; any other name yields a plain ApplicationException, not an
    /// OpenVDSError.
    /// </summary>
    public static Exception MakeException(string type, string message)
    {
        if (type == "OpenVDSInternalError")
        {
            return new OpenVDSInternalError(message);
        }

        return new System.ApplicationException(message);
    }
}

public class OpenVDSInternalError : ZgyError
{
    protected internal OpenVDSInternalError(string message) : base(message)
    {
    }
}

public class OpenVDSReader : IVolumeReaderImpl, IVolumeMeta, IDisposable
{
    
    /// <summary>
    /// CalculateHistogramAndStatistics fills both caches at once, so whichever of Histogram or
    /// Statistics is called first pays for scanning the whole volume.
    /// </summary>
    private ISampleHistogram ?_histogram;
    private ISampleStatistics? _statistics;
    /// <summary>
    /// When not null, it is given each slab read during the 3D statistics pass through AddCol; the
    /// 2D pass does not feed it.
    /// </summary>
    private ILivetraceCalculator? _livetrace;
    readonly OpenVDSWrapper _wrapper;

    private OpenVDSReader()
    {
    }

    /// <summary>
    /// A string that is not an absolute URI makes the Uri constructor throw UriFormatException,
    /// while an absolute Windows path such as C:\data\a.vds parses with the file scheme and counts
    /// as a file.
    /// </summary>
    private bool IsFile(string urlOrFile)
    {
        var testUri = new Uri(urlOrFile);
        return testUri.Scheme.ToLower() == "file";
    }

    /// <summary>
    /// A non-empty connection string is used as given. When it is empty and the URL is not a file,
    /// the cloud lookup service supplies one, and a null lookup result falls back to the empty
    /// string.
    /// </summary>
    public OpenVDSReader(string url, string connectionString = "")
    {
        var cs = connectionString;
        if (string.IsNullOrEmpty(cs) && !IsFile(url))
        {
            cs = GroundModelCore.Resolve<Cyvelio.Services.ICloudLookupService>().Lookup(url)?.GetConnectionString();
        }
        var (ourl, ocs) = CloudUtils.BuildVdsUrlAndConnectionString(url, cs ?? "");
        _wrapper = new OpenVDSWrapper(ourl, ocs);
        
        Tools.checkHandle(_wrapper);
    }

    /// <summary>
    /// The null-forgiving return relies on the scan either setting both caches or throwing.
    /// </summary>
    public ISampleHistogram Histogram()
    {
        if (_histogram == null)
        {
            CalculateHistogramAndStatistics();
        }

        return _histogram!;
    }

    public bool Is2D()
    {
        return _wrapper.Is2D();
    }

    public string InputFileName => _wrapper.GetInputFileName();

    public ISampleStatistics Statistics()
    {
        if (_statistics == null)
        {
            CalculateHistogramAndStatistics();
        }

        return _statistics!;
    }

    /// <summary>
    /// A 2D section is read whole in one call. The first pass finds the finite min, max and mean,
    /// then a 256-bin histogram over exactly that range and the squared deviations from that mean
    /// are taken from the same buffer. A 3D volume is read one slab per index of Size[0], so it is
    /// never held in memory at once. Its range comes from the channel value range, so the adaptive
    /// histogram opens bins for values beyond it, and Statistics merges the slabs in a single pass.
    /// </summary>
    void CalculateHistogramAndStatistics()
    {
        if (Is2D())
        {
            var ns = Size[0] * Size[1];
            var firstTimeStat = new StatisticsFirstPass();
            int[] from = [0, 0, 0];
            int[] to = [(int)Size[0], (int)Size[1], 0];
            var slice = _wrapper.Read(from, to, 0);
            firstTimeStat.Add(slice);

            var min = firstTimeStat.MinValue;
            var max = firstTimeStat.MaxValue;
            var avg = firstTimeStat.Avg();

            var hist = new SampleHistogram((int)ns, min, max);
            var stat = new StatisticsSecondPass(min, max, ns, avg);
            hist.Add(slice);
            stat.Add(slice);
            _statistics = stat;
            _histogram = hist;
        }
        else
        {
            var traceLen = (int)Size[0];

            var ns = Size[0] * Size[1] * Size[2];
            var stat = new Statistics(DataRange[0], DataRange[1], ns);
            _statistics = stat;
            var firstTimeHistogram = new AdaptiveSampleHistogram((int)ns, DataRange[0], DataRange[1]);

            // Every slice along the first axis is read.
            for (int i = 0; i < traceLen; i++)
            {
                var from = new[] { i, 0, 0 };
                var to = new[] { i + 1, (int)Size[1], (int)Size[2] };
                var slice = _wrapper.Read(from, to, 0);

                firstTimeHistogram.Add(slice);
                stat.Add(slice);

                _livetrace?.AddCol(i, (int)Size[1], (int)Size[2], slice);
            }
            
            _histogram = firstTimeHistogram;
        }

        // Throws when nothing was counted. For 3D that means no value passed the Statistics
        // filter. For 2D the count is the section size ns given to StatisticsSecondPass, not the
        // number of finite samples, so only an empty section throws.
        if (_statistics.Count == 0)
        {
            throw new Exception("No valid samples read from VDS file");
        }
    }

    /// <summary>
    /// Takes Corners[0], [1] and [2] as the south-west, north-east and south-east points for the
    /// calculator passed in; the parameter, not the _livetrace field, is used.
    /// </summary>
    public Polygon liveTracePolygon(SpatialReference sref, ILivetraceCalculator _livetrace)
    {
        var corners = Corners;
        var sw = corners[0];
        var ne = corners[1];
        var se = corners[2];
        return _livetrace.getPolygon(sw[0], sw[1], ne[0], ne[1], se[0], se[1], sref);
    }

    bool IVolumeMeta.Is2D => Is2D();

    /// <summary>
    /// For 3D the wrapper's axes 2, 1 and 0 are returned in that order as [crl, inl, z]; for 2D the
    /// result is [traces, samples] from axes 1 and 0.
    /// </summary>
    public long[] Size
    {
        get
        {
            if (!Is2D())
            {
                var z = _wrapper.GetAxisDescriptor(0);
                var inl = _wrapper.GetAxisDescriptor(1);
                var crl = _wrapper.GetAxisDescriptor(2);
                return [crl.count, inl.count, z.count];
            }

            var samples = _wrapper.GetAxisDescriptor(0);
            var traces = _wrapper.GetAxisDescriptor(1);
            return [traces.count, samples.count];
        }
    }

    public byte[] RawTextualHeader => _wrapper.GetTextualFileHeader();

    public float[] DataRange => [_wrapper.GetChannelValueRangeMin(), _wrapper.GetChannelValueRangeMax()];

    public SampleDataType DataType
    {
        get
        {
            var t = _wrapper.GetVolumeDataFormat();
            if (t == 1)
            {
                return SampleDataType.int8;
            }

            if (t == 2)
            {
                return SampleDataType.int16;
            }

            if (t >= 3 && t <= 6)
            {
                return SampleDataType.float32;
            }

            return SampleDataType.unknown;
        }
    }

    /// <summary>
    /// Collects the names of the ZUnit members that are not time-domain. A unit string exactly
    /// equal to one of them means depth; any other string, including an empty or unrecognised one,
    /// is treated as time.
    /// </summary>
    public UnitDimension ZUnit
    {
        get
        {
            var timeUnits = Enum.GetValues(typeof(ZUnit)).Cast<ZUnit>()
                .Where(u => ! u.IsTimeDomain())
                .Select(e => e.ToString())
                .ToArray();
            var unit = _wrapper.GetZUnit();
            return timeUnits.Contains(unit) ? UnitDimension.depth : UnitDimension.time;
        }
    }

    public double[] getTracePositions()
    {
        return _wrapper.GetTracePositions();
    }

    /// <summary>
    /// For 2D this is the first trace's x,y. For 3D the wrapper origin is shifted by the minimum of
    /// axis 2 along the inline spacing and the minimum of axis 1 along the crossline spacing; for
    /// example, origin (1000, 2000), spacings (25, 0) and (0, 12.5), and minimums 10 and 4 give
    /// (1250, 2050).
    /// </summary>
    public double[] Origin
    {
        get
        {
            if (_wrapper.Is2D())
            {
                var tracePositions = _wrapper.GetTracePositions();
                return [tracePositions[0], tracePositions[1]];
            }

            var origin = _wrapper.GetOrigin();
            var inlineSpacing = _wrapper.GetInlineSpacing();
            var crosslineSpacing = _wrapper.GetCrosslineSpacing();
            var inlineNum = _wrapper.GetAxisDescriptor(2).min;
            var crosslineNum = _wrapper.GetAxisDescriptor(1).min;
            return
            [
                origin[0] + inlineNum * inlineSpacing[0] + crosslineNum * crosslineSpacing[0],
                origin[1] + inlineNum * inlineSpacing[1] + crosslineNum * crosslineSpacing[1],
            ];
        }
    }

    public string ZUnitName => _wrapper.GetZUnit();

    /// <summary>
    /// Same test as ZUnit, applied to the space unit, so a horizontal unit not named in ZUnit
    /// reports time.
    /// </summary>
    public UnitDimension HUnit
    {
        get
        {
            var timeUnits = Enum.GetValues(typeof(ZUnit)).Cast<ZUnit>()
                .Where(u => !u.IsTimeDomain())
                .Select(e => e.ToString())
                .ToArray();
            var unit = _wrapper.GetSpaceUnit();
            return timeUnits.Contains(unit) ? UnitDimension.depth : UnitDimension.time;
        }
    }

    public double ZUnitFactor => 1.0;

    public double HUnitFactor => 1.0;

    public float ZStart => _wrapper.GetAxisDescriptor(0).min;

    public float ZInc => _wrapper.GetAxisDescriptor(0).step;

    /// <summary>
    /// 2D gives one value from axis 1; 3D gives [axis 2, axis 1], the same [crl, inl] order as
    /// Size.
    /// </summary>
    public float[] AnnotationStart
    {
        get
        {
            if (Is2D())
            {
                var a = _wrapper.GetAxisDescriptor(1);
                return [a.min];
            }

            var inl = _wrapper.GetAxisDescriptor(1);
            var crl = _wrapper.GetAxisDescriptor(2);
            return [crl.min, inl.min];
        }
    }

    public float[] AnnotationInc
    {
        get
        {
            if (Is2D())
            {
                var a = _wrapper.GetAxisDescriptor(1);
                return [a.step];
            }

            var inl = _wrapper.GetAxisDescriptor(1);
            var crl = _wrapper.GetAxisDescriptor(2);
            return [crl.step, inl.step];
        }
    }

    /// <summary>
    /// 2D returns two points, the first and last pairs of the trace-position list read as flat x,y
    /// values. 3D returns four points built as in Origin, in the order (inline min, crossline min),
    /// (inline max, crossline min), (inline min, crossline max), (inline max, crossline max).
    /// </summary>
    public double[][] Corners
    {
        get
        {
            if (Is2D())
            {
                var tracePositions = _wrapper.GetTracePositions();
                return
                [
                    [tracePositions[0], tracePositions[1]],
                    [tracePositions[tracePositions.Length - 2], tracePositions[tracePositions.Length - 1]]
                ];
            }

            var origin = _wrapper.GetOrigin();
            var inlineSpacing = _wrapper.GetInlineSpacing();
            var crosslineSpacing = _wrapper.GetCrosslineSpacing();
            double inlineMin = _wrapper.GetAxisDescriptor(2).min;
            double inlineMax = _wrapper.GetAxisDescriptor(2).max;
            double crosslineMin = _wrapper.GetAxisDescriptor(1).min;
            double crosslineMax = _wrapper.GetAxisDescriptor(1).max;
            return
            [
                [
                    origin[0] + inlineMin * inlineSpacing[0] + crosslineMin * crosslineSpacing[0],
                    origin[1] + inlineMin * inlineSpacing[1] + crosslineMin * crosslineSpacing[1]
                ],
                [
                    origin[0] + inlineMax * inlineSpacing[0] + crosslineMin * crosslineSpacing[0],
                    origin[1] + inlineMax * inlineSpacing[1] + crosslineMin * crosslineSpacing[1]
                ],
                [
                    origin[0] + inlineMin * inlineSpacing[0] + crosslineMax * crosslineSpacing[0],
                    origin[1] + inlineMin * inlineSpacing[1] + crosslineMax * crosslineSpacing[1]
                ],
                [
                    origin[0] + inlineMax * inlineSpacing[0] + crosslineMax * crosslineSpacing[0],
                    origin[1] + inlineMax * inlineSpacing[1] + crosslineMax * crosslineSpacing[1]
                ]
            ];
        }
    }

    /// <summary>
    /// The order matches Corners, and the upper bounds are counts rather than count minus one. For
    /// example, 400 crosslines and 300 inlines give (0,0), (400,0), (0,300), (400,300).
    /// </summary>
    public double[][] IndexCorners
    {
        get
        {
            if (Is2D())
            {
                var did = _wrapper.GetAxisDescriptor(1);
                return
                [
                    [0.0, did.count]
                ];
            }

            var inl = _wrapper.GetAxisDescriptor(1);
            var crl = _wrapper.GetAxisDescriptor(2);
            return
            [
                [0, 0],
                [crl.count, 0],
                [0, inl.count],
                [crl.count, inl.count]
            ];
        }
    }

    /// <summary>
    /// Annotation numbers in the same corner order as IndexCorners; 2D gives a single [min, max]
    /// pair for axis 1.
    /// </summary>
    public double[][] AnnotationCorners
    {
        get
        {
            if (Is2D())
            {
                var did = _wrapper.GetAxisDescriptor(1);
                return
                [
                    [did.min, did.max]
                ];
            }

            var inl = _wrapper.GetAxisDescriptor(1);
            var crl = _wrapper.GetAxisDescriptor(2);
            return
            [
                [crl.min, inl.min],
                [crl.max, inl.min],
                [crl.min, inl.max],
                [crl.max, inl.max]
            ];
        }
    }

    public long[] BrickSize
    {
        get
        {
            var brickSize = _wrapper.GetBrickSize();
            return [brickSize, brickSize, brickSize];
        }
    }

    public int NLods => _wrapper.GetLodLevels();

    /// <summary>
    /// start and size count samples at the requested lod. Each bound is scaled by 2^lod to full
    /// resolution, read at a stored level, and subsampled when that level differs from lod. For
    /// example, lod 3 with NLods 2 reads level 2, and a size of 10 from start 0 spans 0 to 80 at
    /// full resolution before clipping.
    /// </summary>
    public float[] Read(long[] start, long[] size, int lod)
    {
        var usedLod = 0;
        if (NLods > 0)
        {
            // With no stored levels every request reads level 0; otherwise lod is clamped into
            // 0..NLods.
            usedLod = Math.Clamp(lod, 0, NLods);
        }

        var rangeLodFactor = (int)Math.Pow(2, lod);
        var usedLodFactor = (int)Math.Pow(2, usedLod);
        int[] from = new int[3];
        int[] to = new int[3];
        int[] actualBufferSize = new int[3];

        int dims = (Is2D()) ? 2 : 3;

        for (int i = 0; i < 3; i++)
        {
            from[i] = rangeLodFactor * (int)start[i];
            to[i] = rangeLodFactor * (int)(start[i] + size[i]);

            if (i < dims)
            {
                to[i] = (int)Math.Min((long)to[i], Size[i]);
            }

            // Buffer extent at the level actually read, rounded up: 80 clipped to an axis of 70
            // samples at usedLod 2 gives ceil(70/4) = 18.
            actualBufferSize[i] = (int)Math.Ceiling((double)(to[i] - from[i])/usedLodFactor);
        }
            
        var result = _wrapper.Read(from, to, usedLod);

        // if lod in access reference coordinates, then the buffer is returned in the correct resolution
        if (lod == usedLod)
        {
            return result;
        }

        // Axes with zero length count as 1, so a 2D read still gets one layer; cells the loops
        // below do not reach stay 0.
        float[] data = new float[Math.Max(1, size[0]) * Math.Max(1, size[1]) * Math.Max(1, size[2])];

        var toMulitplyLodFactor = lod - usedLod;
        var multiplyByLodFactor = (int)Math.Pow(2, toMulitplyLodFactor);

        // Each count is the number of subsampled values available, capped by the request: 18
        // buffer values at factor 2 give 9, so with size 10 the last slot stays 0.
        long kCount = Math.Min(Math.Max(1, size[2]), Math.Max(1, (actualBufferSize[2] + multiplyByLodFactor - 1) / multiplyByLodFactor));
        long iCount = Math.Min(size[0], (actualBufferSize[0] + multiplyByLodFactor - 1) / multiplyByLodFactor);
        long jCount = Math.Min(size[1], (actualBufferSize[1] + multiplyByLodFactor - 1) / multiplyByLodFactor);

        for (int k = 0; k < kCount; k++)
        {
            for (int i = 0; i < iCount; ++i)
            {
                for (int j = 0; j < jCount; ++j)
                {
                    // Both buffers put the second index fastest, then the first, then the third;
                    // the read side skips multiplyByLodFactor samples per output cell.
                    var readOffset = k * multiplyByLodFactor * actualBufferSize[0] * actualBufferSize[1] +
                                      i * multiplyByLodFactor * actualBufferSize[1] + j * multiplyByLodFactor;
                    float value = result[readOffset];

                    int writeOffset = k * (int)size[0] * (int)size[1] + i * (int)size[1] + j;
                    data[writeOffset] = value;
                }
            }
        }

        return data;
    }
    
    public double[] GetVerticalOffsets()
    {
        return _wrapper.GetVerticalOffsets();
    }

    /// <summary>
    /// Every other member goes through the wrapper, so none should be used after Close; Dispose
    /// does the same work via Close.
    /// </summary>
    public void Close()
    {
        _wrapper.Dispose();
    }

    public string CRS => _wrapper.GetCrsWkt();

    /// <summary>
    /// Convert.ToInt32 rounds halves to even (2.5 gives 2). The wrapper returns floats, so
    /// projected values near 6,500,000 resolve only in steps of 0.5 before being widened to double.
    /// </summary>
    public double[] IndexToWorld(double[] input)
    {
        float[] projectedCoordinates = [
            _wrapper.IndexToCoordinate(0, Convert.ToInt32(input[0])),
            _wrapper.IndexToCoordinate(1, Convert.ToInt32(input[1]))
            ];
        
        var coordinates = Array.ConvertAll(projectedCoordinates, item => (double)item);
        return coordinates;
    }

    public int[] EnsembleNumbers => _wrapper.GetEnsembleNumbers() ;
    public int[] EnergySourcePointNumbers => _wrapper.GetSourcePointNumbers();
    public long FileSize => Convert.ToInt64(_wrapper.GetFileSize());
    public string CompressionMethod => _wrapper.GetCompressionMethod();
    public float NoDataValue => _wrapper.GetNoValue(0);
    public bool isUseNoDataValue => _wrapper.IsChannelUseNoValue(0);

    public void Dispose()
    {
        Close();
    }
}
