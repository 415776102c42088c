/*
 * Exposes a 2D or 3D OpenVDS volume through the volume-reader and metadata interfaces by
 * forwarding calls to one OpenVDSWrapper, which the constructor opens. Geometry, units and
 * annotation are worked out from the wrapper's axis descriptors on every access. Axis 0 is the
 * sample axis and axes 1 and 2 are lateral, so Size lists the axes in reverse. Histogram and
 * statistics are computed lazily in one shared pass. In 3D that pass also feeds the live-trace
 * calculator, so setLiveTraceCalculator has to be called before the first Histogram or Statistics
 * call for the calculator to get any data. Close and Dispose both dispose the wrapper.
 */
using System;
using System.Linq;
using Cyvelio.SeismicDataAccessor;
using Cyvelio.VolumeReader;
using Cyvelio.Utils;
using ArcGIS.Core.Geometry;
using OpenVDSInterop;



namespace Cyvelio.OpenVds
{
    /// <summary>
    /// OpenVDS reader.
    /// </summary>
    public class OpenVDSReader : IVolumeReaderImpl, IVolumeMeta, IDisposable
    {
       
        /// <summary>
        /// This field and _statistics stay null until the pass in CalculateHistogramAndStatistics
        /// runs; that pass fills both.
        /// </summary>
        private ISampleHistogram _histogram;
        private ISampleStatistics _statistics;
        /// <summary>
        /// Optional. If set, it receives each inline read during the 3D pass, and liveTracePolygon
        /// reads its result.
        /// </summary>
        private ILivetraceCalculator _livetrace;
        private  readonly OpenVDSWrapper _wrapper;
     



        /// <summary>
        /// Reads the whole volume once and fills both caches. 2D reads one block at a level of
        /// detail picked from the trace count and makes two passes over it. 3D reads one inline
        /// slab at a time at full resolution and takes its bounds from the declared channel value
        /// range.
        /// </summary>
        private void CalculateHistogramAndStatistics()
        {
            if (Is2D())
            {
                var firstPass = new StatisticsFirstPass();
                int[] sa = new int[3] { 0, 0, 0 };
                // The third axis is not used in 2D, so its begin and end both stay 0.
                int[] se = new int[3] { (int)Size[0], (int)Size[1], 0 };
                var numSamples = (int)Size[0];
                // The level grows with trace count and is then capped at the reported level count:
                // e.g. 3000 traces read at level 0, 20000 at level 1 and 80000 at level 2.
                var lod = numSamples < 5000 ? 0 : numSamples < 50000 ? 1 : 2;
                var lods = _wrapper.GetLodLevels();
                var userlod = Math.Min(lod, lods);
                var data = _wrapper.Read(sa, se, userlod);
                if (data == null)
                {
                    var error = _wrapper.GetError();
                    throw new Exception($"Failed to read VDS data. {error}");
                }

                firstPass.Add(data);
                // The first pass gives the real min, max and mean of the finite samples. Those
                // then bound the fixed 256-bin histogram and seed the second-pass statistics.
                var minValue = firstPass.MinValue;
                var maxValue = firstPass.MaxValue;
                var avg = firstPass.Avg();
                SampleHistogram histogram = new SampleHistogram(data.Length, minValue, maxValue);
                StatisticsSecondPass statistics = new StatisticsSecondPass(minValue, maxValue, data.Length, avg);
                histogram.Add(data);
                statistics.Add(data);
                this._statistics = statistics;
                this._histogram = histogram;


            }
            else
            {
                var inlines = (int)Size[0];
                var samples = Size[0] * Size[1] * Size[2];
                // The statistics start from the declared channel range, and Add only widens min
                // and max beyond it.
                var statistics = new Statistics(DataRange[0], DataRange[1], samples);
                this._statistics = statistics;
                AdaptiveSampleHistogram histogram = new AdaptiveSampleHistogram((int)samples, DataRange[0], DataRange[1]);
                for (int i = 0; i < inlines; i++)
                {
                    // One inline per iteration: index i on the first axis and the full extent of
                    // the other two, always at level 0.
                    var start = new int[3] { i, 0, 0 };
                    var end = new int[3] { i + 1, (int)Size[1], (int)Size[2] };
                    var data = _wrapper.Read(start, end, 0);

                    if (data == null)
                    {
                        var error = _wrapper.GetError();
                        throw new Exception($"Failed to read VDS data. {error}");
                    }

                    histogram.Add(data);
                    statistics.Add(data);
                    if (_livetrace != null)
                    {
                        _livetrace.AddCol(i, (int)Size[1], (int)Size[2], data);
                    }
                }

                this._histogram = histogram;
            }
            // Rejects a volume where the statistics counted no samples at all, whether 2D or 3D.
            if (_statistics.Count == 0)
                throw new Exception("No valid samples read from VDS file");
        }

        /// <summary>
        /// Builds the outline from the first three entries of Corners, in the order Corners gives
        /// them. It needs a live-trace calculator that was set before the statistics pass.
        /// </summary>
        public Polygon liveTracePolygon(SpatialReference sref)
        {
            var corners = Corners;
            var inlineUL = corners[0];
            var inlineLR = corners[1];
            var xlineUL = corners[2];
            return _livetrace.getPolygon(inlineUL[0], inlineUL[1], inlineLR[0], inlineLR[1], xlineUL[0], xlineUL[1],
                sref);
        }
        bool IVolumeMeta.Is2D => Is2D();

        /// <summary>
        /// 3D gives {axis 2, axis 1, axis 0} counts, with the sample axis last; 2D gives {axis 1,
        /// axis 0}. The wrapper is asked again on every access, so callers that loop should keep
        /// the array.
        /// </summary>
        public long[] Size => Is2D() ? new long[] { _wrapper.GetAxisDescriptor(1).count,_wrapper.GetAxisDescriptor(0).count } : new long[] {_wrapper.GetAxisDescriptor(2).count, _wrapper.GetAxisDescriptor(1).count, _wrapper.GetAxisDescriptor(0).count };

        public byte[] RawTextualHeader => _wrapper.GetTextualFileHeader();

        public float[] DataRange => new[] { _wrapper.GetChannelValueRangeMin(), _wrapper.GetChannelValueRangeMax() };

        public SampleDataType DataType
        {
            get
            {
                //See https://osdu.pages.opengroup.org/platform/domain-data-mgmt-services/seismic/open-vds/classVDS_1_1VolumeDataFormat.html 
                var dt = _wrapper.GetVolumeDataFormat();
                switch (dt)
                {
                    case 1:
                        return SampleDataType.int8;
                    case 2:
                        return SampleDataType.int16;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        return SampleDataType.float32;
                    default:
                        return SampleDataType.unknown;
                }
            }
        }

        public UnitDimension ZUnit
        {
            get
            {

                // Units are sorted by name. The wrapper's unit string is matched against the names
                // of the ZUnit values that are not time-domain, and any string that does not match
                // counts as time.
                var depthUnits = Enum.GetValues(typeof(ZUnit)).Cast<ZUnit>()
                    .Where(u => !u.IsTimeDomain())
                    .Select(e => e.ToString())
                    .ToArray();
                var unit = _wrapper.GetZUnit();
                return depthUnits.Contains(unit) ? UnitDimension.depth : UnitDimension.time;
            }

        }

        public double[] getTracePositions()
        {
             return _wrapper.GetTracePositions();
        }

        public double[] Origin
        {
            get
            {
                // In 2D the trace positions are read as consecutive x,y pairs, and the origin is
                // the first pair.
                if (_wrapper.Is2D())
                {
                    var tracepositions = _wrapper.GetTracePositions();
                    return new[] { tracepositions[0], tracepositions[1] };
                }
                // In 3D the origin is moved to the first annotated line of each axis, per
                // coordinate: origin + axis2.min * inline spacing + axis1.min * crossline spacing.
                // E.g. origin (1000, 2000), inline spacing (0, 25), crossline spacing (25, 0) and
                // mins 100 and 50 give (2250, 4500).
                var origin = _wrapper.GetOrigin();
                var inline = _wrapper.GetInlineSpacing();
                var crossline = _wrapper.GetCrosslineSpacing();
                double zmin = _wrapper.GetAxisDescriptor(2).min;
                double inlinemin = _wrapper.GetAxisDescriptor(1).min;
                return new[]
                {
                    origin[0] + zmin * inline[0] + inlinemin * crossline[0],
                    origin[1] + zmin * inline[1] + inlinemin * crossline[1]
                };
            }
        }

        public string ZUnitName => _wrapper.GetZUnit();

        public UnitDimension HUnit
        {
            get
            {
                var depthUnits = Enum.GetValues(typeof(ZUnit)).Cast<ZUnit>()
                    .Where(u => !u.IsTimeDomain())
                    .Select(e => e.ToString())
                    .ToArray();
                var unit = _wrapper.GetSpaceUnit();
                return depthUnits.Contains(unit) ? UnitDimension.depth : UnitDimension.time;
            }

        }
        /// <summary>
        /// Both factors are fixed at 1, so no unit conversion is applied to vertical or horizontal
        /// values.
        /// </summary>
        public double ZUnitFactor => 1;

        public double HUnitFactor => 1;

        public float ZStart => _wrapper.GetAxisDescriptor(0).min;

        public float ZInc => _wrapper.GetAxisDescriptor(0).step;

        /// <summary>
        /// 3D lists axis 2 before axis 1, the same order Size uses for the lateral axes.
        /// </summary>
        public float[] AnnotationStart => Is2D() ? new[] { _wrapper.GetAxisDescriptor(1).min } : new[] { _wrapper.GetAxisDescriptor(2).min, _wrapper.GetAxisDescriptor(1).min };

        public float[] AnnotationInc => Is2D() ? new[] { _wrapper.GetAxisDescriptor(1).step } : new[] { _wrapper.GetAxisDescriptor(2).step, _wrapper.GetAxisDescriptor(1).step };

        public double[][] Corners { get
            {
                // 2D returns only two points, the first and the last trace position pair.
                if(Is2D())
                {
                    var tracepositions = _wrapper.GetTracePositions();
                    double[][] corners1 = { new double[2], new double[2] };
                    corners1[0][0] = tracepositions[0];
                    corners1[0][1] = tracepositions[1];
                    corners1[1][0] = tracepositions[tracepositions.Length-2];
                    corners1[1][1] = tracepositions[tracepositions.Length - 1];
                    return corners1;
                }
                var origin = _wrapper.GetOrigin();
                var inline = _wrapper.GetInlineSpacing();
                var crossline = _wrapper.GetCrosslineSpacing();
                var zmin = _wrapper.GetAxisDescriptor(2).min;
                var zmax = _wrapper.GetAxisDescriptor(2).max;
                var inlinemin = _wrapper.GetAxisDescriptor(1).min;
                var inlinemax = _wrapper.GetAxisDescriptor(1).max;
                // Points come in this order: (axis2 min, axis1 min), (axis2 max, axis1 min),
                // (axis2 min, axis1 max), (axis2 max, axis1 max). Each point is mapped to world
                // coordinates with the same formula as Origin.
                double[][] corners = { new double[2], new double[2], new double[2], new double[2] };
               corners[0][0] = origin[0]+ zmin *inline[0] +inlinemin*crossline[0];
               corners[0][1] = origin[1]+ zmin *inline[1] +inlinemin*crossline[1];
               corners[1][0] = origin[0]+ zmax *inline[0] +inlinemin*crossline[0];
               corners[1][1] = origin[1]+ zmax *inline[1] +inlinemin*crossline[1];
               corners[2][0] = origin[0]+ zmin *inline[0] +inlinemax*crossline[0];
               corners[2][1] = origin[1]+ zmin *inline[1] +inlinemax*crossline[1];
               corners[3][0] = origin[0]+ zmax *inline[0] +inlinemax*crossline[0];
               corners[3][1] = origin[1]+ zmax *inline[1] +inlinemax*crossline[1];
                return corners;
            } }

        /// <summary>
        /// Uses the same point order as Corners, with axis 2 varying first. The upper values are
        /// counts, not last indices; 2D returns the single pair (0, trace count).
        /// </summary>
        public double[][] IndexCorners
        {
            get
            {
                if (Is2D())
                {
                    var axis = _wrapper.GetAxisDescriptor(1);
                    double[][] corners = {new double[2]};
                    corners[0][0] = 0;
                    corners[0][1] = axis.count;
                    return corners;
                }
                else
                {
                    var inlineAxis = _wrapper.GetAxisDescriptor(1);
                    var xlineAxis = _wrapper.GetAxisDescriptor(2);
                    var corners = new[] { new double[2], new double[2], new double[2], new double[2] };
                    corners[0][0] = 0;
                    corners[0][1] = 0;
                    corners[1][0] = xlineAxis.count;
                    corners[1][1] = 0;
                    corners[2][0] = 0;
                    corners[2][1] = inlineAxis.count;
                    corners[3][0] = xlineAxis.count;
                    corners[3][1] = inlineAxis.count;
                    return corners;
                }
            }
        }

        /// <summary>
        /// Same point order as IndexCorners, but built from each axis's annotation min and max. 2D
        /// returns a single (min, max) pair.
        /// </summary>
        public double[][] AnnotationCorners
        {
            get
            {if (Is2D())
                {
                    var axis = _wrapper.GetAxisDescriptor(1);
                    double[][] corners ={ new double[2] };
                    corners[0][0] = axis.min;
                    corners[0][1] = axis.max;
                    return corners;
                }
                else
                {
                    var inlineAxis = _wrapper.GetAxisDescriptor(1);
                    var xlineAxis = _wrapper.GetAxisDescriptor(2);
                    var corners = new[] { new double[2], new double[2], new double[2], new double[2] };
                    corners[0][0] = xlineAxis.min;
                    corners[0][1] = inlineAxis.min;
                    corners[1][0] = xlineAxis.max;
                    corners[1][1] = inlineAxis.min;
                    corners[2][0] = xlineAxis.min;
                    corners[2][1] = inlineAxis.max;
                    corners[3][0] = xlineAxis.max;
                    corners[3][1] = inlineAxis.max;
                    return corners;
                }
            }
        }

        public long[] BrickSize
        {
            get
            {
                // The wrapper's single brick edge length is reported for all three axes.
                var brickSize = (long)_wrapper.GetBrickSize();
                return new[] { brickSize, brickSize, brickSize };
            }
        }

        public int NLods => _wrapper.GetLodLevels();

        /// <summary>
        /// start and size are given in units of level lod. They are scaled by 2^lod to
        /// full-resolution indices, clamped to the volume and read at the closest stored level. If
        /// that level differs from lod, the result is thinned to every 2^(lod - stored)-th sample.
        /// On a failed read it logs the wrapper error and returns null.
        /// </summary>
        public float[] Read(long[] start, long[] size, int lod)
        {
            // maxLod becomes the level actually read: lod clamped to [0, NLods], or 0 when the
            // wrapper reports no levels. E.g. NLods 2 with lod 3 reads level 2.
            int maxLod = 0;
            if (NLods > 0)
            {
                maxLod = NLods;
                System.Diagnostics.Debug.Assert(lod <= maxLod);
                maxLod = Math.Clamp(lod, 0, NLods);
            }

            var requestedLodFactor = (int)Math.Pow(2, lod);
            var storedLodFactor = (int)Math.Pow(2, maxLod);
            int[] beginn = new int[3];
            int[] end = new int[3];
            int[] count = new int[3];
            var dimensions = Is2D() ? 2 : 3;
            for (int i = 0; i < 3; i++)
            {
                // E.g. lod 1, start 10 and size 4 become indices 20 to 28 at full resolution; with
                // level 1 also stored, count is ceil(8 / 2) = 4.
                beginn[i] = requestedLodFactor * (int)start[i];
                end[i] = requestedLodFactor * (int)(start[i] + size[i]);
                // Only axes the volume has are clamped. end is capped at the axis size, and begin
                // is kept at least one below end, so a request at or past the edge still reads one
                // sample.
                if (i < dimensions)
                {
                    end[i] = (int)Math.Min(end[i], Size[i]);
                    beginn[i] = Math.Min(beginn[i], end[i] - 1);
                    beginn[i] = (int)Math.Min(beginn[i], Size[i]);
                }

                count[i] = (int)Math.Ceiling(((double)(end[i] - beginn[i])) / storedLodFactor);
            }

            var data = _wrapper.Read(beginn, end, maxLod);
            if (data == null)
            {
                var error = _wrapper.GetError();
                GroundModelCore.LogError($"Failed to read VDS data: {error}");
                return null;
            }

            // When no thinning is needed the wrapper's array is returned directly, sized by count.
            // Near an edge that can be smaller than the requested size.
            if (lod == maxLod)
                return data;

            // Output index is z*size0*size1 + x*size1 + y, so axis 1 is fastest and axis 2
            // slowest. Any size of 0 is treated as 1 for the allocation.
            var targetArray = new float[Math.Max(1, size[0]) * Math.Max(1, size[1]) * Math.Max(1, size[2])];
            var nresamps = lod - maxLod;
            var cnt = (int)Math.Pow(2, nresamps);
            // The volume may end inside the request, so only the samples the read returned are
            // picked; the rest stay 0.
            var zCount = Math.Min(Math.Max(1, size[2]), Math.Max(1, (count[2] + cnt - 1) / cnt));
            var xCount = Math.Min(size[0], (count[0] + cnt - 1) / cnt);
            var yCount = Math.Min(size[1], (count[1] + cnt - 1) / cnt);
            for (int z = 0; z < zCount; z++)
            {
                for (int x = 0; x < xCount; x++)
                {
                    for (int y = 0; y < yCount; y++)
                    {

                        // The input is walked with stride cnt along each axis over its count
                        // extents. E.g. cnt 2 and count (8, 8, 1): output (x 1, y 3) takes input
                        // index 1*2*8 + 3*2 = 22.
                        var iin = z * cnt * count[0] * count[1] + x * cnt * count[1] + y * cnt;
                        var sample = data[iin];
                        var iout = z * (int)size[0] * (int)size[1] + x * (int)size[1] + y;
                        targetArray[iout] = sample;
                    }
                }
            }

            return targetArray;
        }

        public bool HasVerticalOffsets()
        {
            // Presence is tested by calling the same wrapper getter as the value method and
            // checking the result for null.
            return _wrapper.GetVerticalOffsets() != null;
        }

        public double[] GetVerticalOffsets()
        {
            return _wrapper.GetVerticalOffsets();
        }

        public bool HasSourcePointNumbers()
        {
            return _wrapper.GetSourcePointNumbers() != null;
        }

        public int[] GetSourcePointNumbers()
        {
            // Unlike the EnergySourcePointNumbers property, this throws with the wrapper's error
            // text instead of returning null.
            var result = _wrapper.GetSourcePointNumbers();
            if(result == null)
                throw new Exception(_wrapper.GetError());
            return result;
        }

        public int[] GetEnsembleNumbers()
        {
            var result = _wrapper.GetEnsembleNumbers();
            if (result == null)
                throw new Exception(_wrapper.GetError());
            return result;
        }

        public bool HasEnsembleNumbers()
        {
            var result = _wrapper.GetEnsembleNumbers();
            return result != null;
        }

        public void Close()
        {
            _wrapper.Dispose();
        }

        public string CRS => _wrapper.GetCrsWkt();
        /// <summary>
        /// Converts one index pair axis by axis: input[0] through axis 0 and input[1] through axis
        /// 1. Each index is first rounded by Convert.ToInt32, which rounds to nearest with ties to
        /// even, and the two coordinates are returned as doubles.
        /// </summary>
        public double[] IndexToWorld(double[] input)
        {
            float[] indexes =
            [
                _wrapper.IndexToCoordinate(0, Convert.ToInt32(input[0])),
                _wrapper.IndexToCoordinate(1, Convert.ToInt32(input[1]))
            ];

            return Array.ConvertAll(indexes, item => (double)item);
        }
        public int[] EnsembleNumbers => _wrapper.GetEnsembleNumbers();

        public int[] EnergySourcePointNumbers => _wrapper.GetSourcePointNumbers();

        public long FileSize => Convert.ToInt64(_wrapper.GetFileSize());

        public string CompressionMethod => _wrapper.GetCompressionMethod();

        /// <summary>
        /// This property and isUseNoDataValue both look at channel 0 only.
        /// </summary>
        public float NoDataValue => _wrapper.GetNoValue(0);

        public bool isUseNoDataValue => _wrapper.IsChannelUseNoValue(0);

        public void Dispose()
        {
            Close();
        }


        private OpenVDSReader()
        {
        }

        private bool IsFile(string urlOrFile)
        {
            // A string that is not an absolute URI, such as a relative path, makes the Uri
            // constructor throw UriFormatException.
            Uri uri = new Uri(urlOrFile);
            return uri.Scheme.ToLower() == "file";
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public OpenVDSReader(string url, string connectionString = "")
        {
            // Without an explicit connection string, a non-file URL gets one from the cloud lookup
            // service when that service resolves. File URLs, a missing service or a failed lookup
            // all go on with an empty string.
            var cs = connectionString;
            if (String.IsNullOrEmpty(cs))
            {
                if (!IsFile(url))
                {
                    var lookupService = GroundModelCore.Resolve<Cyvelio.Services.ICloudLookupService>();
                    if (lookupService != null)
                    {
                        var href = lookupService.Lookup(url);
                        cs = href?.GetConnectionString();

                    }
                }
            }
            // The URL and connection string are normalized together before the wrapper opens,
            // while URL keeps the caller's original string.
            var (urlOnly, connection) = CloudUtils.BuildVdsUrlAndConnectionString(url, cs??"");
           
            _wrapper = new OpenVDSWrapper(urlOnly, connection);
            
            URL = url;
            Tools.checkHandle(this._wrapper);
        }

        public bool IsInvalid()
        {
            // Reports invalid only when a wrapper exists and says it is invalid; with no wrapper
            // this returns false.
            return (_wrapper != null && _wrapper.IsInvalid());
        }

        public string GetCrsWkt()
        {
            if (_wrapper == null)
                return null;
            return _wrapper.GetCrsWkt();
        }

        public string URL { get; }

        public string InputFileName => _wrapper.GetInputFileName();

        /// <summary>
        /// The calculator is sized from the first two Size entries. It only gets data from the
        /// statistics pass, so setting it after Histogram() or Statistics() has run leaves it
        /// without data, because the results are cached.
        /// </summary>
        public void setLiveTraceCalculator(ILivetraceCalculator livetraceCalculator)
        {
            this._livetrace = livetraceCalculator;
            this._livetrace.initialize(this.Size[0], this.Size[1]);
        }


        public ISampleHistogram Histogram()
        {
            // The first call to this or to Statistics() runs the full-volume pass and fills both
            // caches; later calls reuse them.
            if (_histogram == null)
            {
                CalculateHistogramAndStatistics();
            }

            return _histogram;
        }

        public bool Is2D()
        {
            return _wrapper.Is2D();
        }

        public ISampleStatistics Statistics()
        {
            if (_statistics == null)
            {
                CalculateHistogramAndStatistics();
            }

            return _statistics;
        }
    }
}
