// Stand-in for the native C++/CLI SEG-Y wrapper's SegyInterop.Utils: the segment scan of a SEG-Y
// file (the JSON the add-in reads into SegyScanInfo) and the SEG-Y to VDS conversion, which
// writes the OpenVDSInterop stand-in's volume file. Both read through SegyLoader (local files).
using System.Text.Json;
using OpenVDSInterop;

namespace SegyInterop;

public static class Utils
{
    /// <summary>
    /// Scans the traces and groups them into segments: runs of consecutive traces with the same
    /// primary key value. For 2D data the bin crossline number is the ensemble number. scale,
    /// when not 0, multiplies the raw coordinates instead of the coordinate scalar field.
    /// </summary>
    public static RunningResult ScanSegy(string[] inputFiles, string[] headerFields, bool is2D, double scale, string primaryKey,
        string inputConnection, bool isLittleEndian)
    {
        try
        {
            var fields = new HeaderFields(headerFields);
            var keys = new List<TraceKeys>();
            int sampleCount = 0, formatCode = 0;
            double sampleInterval = 0;
            foreach (var file in inputFiles)
            {
                using var loader = new SegyLoader(file, inputConnection, isLittleEndian);
                (sampleCount, formatCode, sampleInterval) = (loader.SamplesPerTrace, loader.FormatCode, SampleInterval(loader));
                keys.AddRange(ReadKeys(loader, fields, is2D, scale, primaryKey, false));
            }

            var segments = new List<object>();
            int first = 0;
            for (int t = 1; t <= keys.Count; t++)
            {
                if (t < keys.Count && keys[t].PrimaryKey == keys[first].PrimaryKey)
                    continue;
                segments.Add(new
                {
                    binInfoStart = Bin(keys[first]),
                    binInfoStop = Bin(keys[t - 1]),
                    primaryKey = keys[first].PrimaryKey,
                    traceStart = first,
                    traceStop = t - 1
                });
                first = t;
            }

            var info = new
            {
                dataSampleFormatCode = formatCode,
                headerEndianness = isLittleEndian ? "LittleEndian" : "BigEndian",
                sampleCount,
                sampleInterval,
                segmentInfo = segments,
                startTime = keys.Count > 0 ? keys[0].StartTime : 0,
                traceCount = keys.Count
            };
            return new RunningResult { isSuccess = true, errorOrResult = JsonSerializer.Serialize(info) };
        }
        catch (Exception e)
        {
            return new RunningResult { isSuccess = false, errorOrResult = e.Message };
        }
    }

    /// <summary>
    /// Converts one SEG-Y file into a VDS volume at output (a local path). 3D traces are placed on
    /// the inline/crossline grid (absent bins are dead and zero; a bin filled twice fails unless
    /// ignoreWarnings); 2D traces keep file order with their positions, ensemble and source point
    /// numbers and start times (times delayRecTimeScale) as vertical offsets. The samples are
    /// stored uncompressed; compressionMethod and lodLevels are recorded.
    /// </summary>
    public static RunningResult ConvertSegyToVds(string[] inputFiles, string output, bool is2D, string[] headerFields, string connectionString,
        int lodLevels, string compressionMethod, float maxAbsError, bool ignoreWarnings, double scale, double delayRecTimeScale,
        bool prestack, string primaryKey, string sampleUnit, string inputConnection, bool isLittleEndian, bool is2DIndexAxis,
        string crsWkt1, bool convertFromSecsOfArc)
    {
        try
        {
            if (inputFiles == null || inputFiles.Length != 1)
                return new RunningResult { isSuccess = false, errorOrResult = "Only one input allowed" };
            if (prestack)
                return new RunningResult { isSuccess = false, errorOrResult = "Prestack input is not supported." };
            var path = PlainVolumeFile.LocalPath(output);
            if (path == null)
                return new RunningResult { isSuccess = false, errorOrResult = $"Only local VDS output is supported, not {output}." };

            using var loader = new SegyLoader(inputFiles[0], inputConnection, isLittleEndian);
            var keys = ReadKeys(loader, new HeaderFields(headerFields), is2D, scale, primaryKey, convertFromSecsOfArc);
            if (keys.Count == 0)
                return new RunningResult { isSuccess = false, errorOrResult = $"{inputFiles[0]} has no traces." };
            int ns = loader.SamplesPerTrace;
            float interval = (float)SampleInterval(loader);
            float zStart = (float)(keys[0].StartTime * delayRecTimeScale);
            string axisName = sampleUnit is "ms" or "s" or "us" ? "Time" : sampleUnit is "m" or "ft" ? "Depth" : "Sample";

            var header = new VdsHeader
            {
                Is2D = is2D,
                Axes = { new VdsAxis { Name = axisName, Unit = sampleUnit ?? "", Count = ns, Min = zStart, Max = zStart + interval * (ns - 1) } },
                CrsWkt = File.Exists(crsWkt1) ? File.ReadAllText(crsWkt1) : crsWkt1 ?? "",
                LodLevels = lodLevels,
                CompressionMethod = compressionMethod ?? "none",
                InputFileName = inputFiles[0],
                SegyEndianness = isLittleEndian ? 1 : 0,
                TextualHeader = loader.ReadTextualHeader(),
                BinaryHeader = loader.ReadBinaryHeader()
            };

            int n;
            int[] slot;
            if (is2D)
            {
                n = keys.Count;
                slot = Enumerable.Range(0, n).ToArray();
                header.Axes.Add(is2DIndexAxis
                    ? new VdsAxis { Name = "Trace", Count = n, Min = 0, Max = n - 1 }
                    : new VdsAxis { Name = "Trace", Count = n, Min = keys[0].Crossline, Max = keys[n - 1].Crossline });
                header.TracePositions = keys.SelectMany(k => new[] { k.X, k.Y }).ToArray();
                header.VerticalOffsets = keys.Select(k => k.StartTime * delayRecTimeScale).ToArray();
                header.EnsembleNumbers = keys.Select(k => k.Ensemble).ToArray();
                header.SourcePointNumbers = keys.Select(k => k.SourcePoint).ToArray();
            }
            else
            {
                var (il0, ilStep, nIl) = Grid(keys.Select(k => k.Inline));
                var (xl0, xlStep, nXl) = Grid(keys.Select(k => k.Crossline));
                n = nIl * nXl;
                header.Axes.Add(new VdsAxis { Name = "Crossline", Count = nXl, Min = xl0, Max = xl0 + xlStep * (nXl - 1) });
                header.Axes.Add(new VdsAxis { Name = "Inline", Count = nIl, Min = il0, Max = il0 + ilStep * (nIl - 1) });
                slot = new int[keys.Count];
                var used = new bool[n];
                for (int t = 0; t < keys.Count; t++)
                {
                    slot[t] = (keys[t].Inline - il0) / ilStep * nXl + (keys[t].Crossline - xl0) / xlStep;
                    if (used[slot[t]] && !ignoreWarnings)
                        return new RunningResult { isSuccess = false, errorOrResult = $"Duplicate trace at inline {keys[t].Inline}, crossline {keys[t].Crossline}." };
                    used[slot[t]] = true;
                }
                var fx = Fit(keys, k => k.X);
                var fy = Fit(keys, k => k.Y);
                header.Origin = new[] { fx[0], fy[0] };
                header.InlineSpacing = new[] { fx[1], fy[1] };
                header.CrosslineSpacing = new[] { fx[2], fy[2] };
            }

            var samples = new float[(long)n * ns];
            var traceHeaders = new byte[n * 240L];
            var flags = new byte[n];
            float min = float.MaxValue, max = float.MinValue;
            for (int t = 0; t < keys.Count; t++)
            {
                var trace = loader.GetTrace(t);
                Array.Copy(trace.samples, 0, samples, (long)slot[t] * ns, ns);
                Array.Copy(trace.header, 0, traceHeaders, slot[t] * 240L, 240);
                flags[slot[t]] = trace.flag;
                foreach (var s in trace.samples)
                {
                    min = Math.Min(min, s);
                    max = Math.Max(max, s);
                }
            }
            header.TraceHeaders = traceHeaders;
            header.TraceFlags = flags;
            (header.ValueRangeMin, header.ValueRangeMax) = min <= max ? (min, max) : (0f, 0f);
            VdsFile.Create(path, header, samples);
            return new RunningResult { isSuccess = true, errorOrResult = $"Converted {inputFiles[0]} to {path}." };
        }
        catch (Exception e)
        {
            return new RunningResult { isSuccess = false, errorOrResult = e.Message };
        }
    }

    private record struct TraceKeys(int PrimaryKey, int Inline, int Crossline, int Ensemble, int SourcePoint, double X, double Y, double StartTime);

    /// <summary>The header fields named by the callers, overridden by "name=offset:width[:IBMFloat|Integer]" strings.</summary>
    private sealed class HeaderFields
    {
        private readonly Dictionary<string, (int Offset, int Width, bool Ibm)> _fields = new(StringComparer.OrdinalIgnoreCase)
        {
            ["inlinenumber"] = (189, 4, false),
            ["crosslinenumber"] = (193, 4, false),
            ["ensemblexcoordinate"] = (181, 4, false),
            ["ensembleycoordinate"] = (185, 4, false),
            ["coordinatescale"] = (71, 2, false),
            ["ensemblenumber"] = (21, 4, false),
            ["energysourcepointnumber"] = (17, 4, false),
            ["starttime"] = (109, 2, false)
        };

        public HeaderFields(string[]? overrides)
        {
            foreach (var field in overrides ?? Array.Empty<string>())
            {
                var parts = field.Split('=', ':');
                if (parts.Length < 3 || !int.TryParse(parts[1], out int offset) || !int.TryParse(parts[2], out int width))
                    throw new FormatException($"Header field \"{field}\" is not name=offset:width.");
                _fields[parts[0].Trim()] = (offset, width, parts.Length > 3 && parts[3].Trim().Equals("IBMFloat", StringComparison.OrdinalIgnoreCase));
            }
        }

        public (int Offset, int Width, bool Ibm) this[string name] =>
            _fields.TryGetValue(name, out var f) ? f : throw new ArgumentException($"Unknown header field {name}.");

        public double Read(SegyLoader loader, byte[] header, string name)
        {
            var f = this[name];
            return loader.ReadFloatFieldFromHeader(header, f.Offset, f.Width, f.Ibm);
        }
    }

    private static List<TraceKeys> ReadKeys(SegyLoader loader, HeaderFields fields, bool is2D, double scale, string primaryKey, bool secsOfArc)
    {
        var keys = new List<TraceKeys>();
        long count = loader.GetNumberOfTraces();
        var key = string.IsNullOrEmpty(primaryKey) ? "inlinenumber" : primaryKey;
        for (long t = 0; t < count; t++)
        {
            var h = loader.GetTraceHeader(t);
            double factor = scale;
            if (factor == 0)
            {
                int scalar = (int)fields.Read(loader, h, "coordinatescale");
                factor = scalar < 0 ? 1.0 / -scalar : scalar > 0 ? scalar : 1.0;
            }
            if (secsOfArc)
                factor /= 3600.0;
            int ensemble = (int)fields.Read(loader, h, "ensemblenumber");
            keys.Add(new TraceKeys(
                (int)fields.Read(loader, h, key),
                (int)fields.Read(loader, h, "inlinenumber"),
                is2D ? ensemble : (int)fields.Read(loader, h, "crosslinenumber"),
                ensemble,
                (int)fields.Read(loader, h, "energysourcepointnumber"),
                fields.Read(loader, h, "ensemblexcoordinate") * factor,
                fields.Read(loader, h, "ensembleycoordinate") * factor,
                fields.Read(loader, h, "starttime")));
        }
        return keys;
    }

    private static object Bin(TraceKeys k) => new
    {
        crosslineNumber = k.Crossline,
        ensembleXCoordinate = k.X,
        ensembleYCoordinate = k.Y,
        inlineNumber = k.Inline
    };

    /// <summary>Sample interval in ms (or m for depth): binary header bytes 3217-3218, else the first trace's 117-118, in 1/1000.</summary>
    private static double SampleInterval(SegyLoader loader)
    {
        int interval = (ushort)loader.ReadFieldFromHeader(loader.ReadBinaryHeader(), 17, 2);
        if (interval == 0 && loader.GetNumberOfTraces() > 0)
            interval = (ushort)loader.ReadFieldFromHeader(loader.GetTraceHeader(0), 117, 2);
        return interval / 1000.0;
    }

    /// <summary>First value, step (greatest common divisor of the distances to the first) and count of a line numbering.</summary>
    private static (int First, int Step, int Count) Grid(IEnumerable<int> values)
    {
        var distinct = values.Distinct().OrderBy(v => v).ToArray();
        int first = distinct[0], step = 0;
        foreach (var v in distinct)
            step = Gcd(step, v - first);
        step = Math.Max(step, 1);
        return (first, step, (distinct[^1] - first) / step + 1);
    }

    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>
    /// Least-squares fit of value = c0 + c1 * inline + c2 * crossline over all traces, on values
    /// taken about their means; a line numbering that does not vary gets coefficient 0.
    /// </summary>
    private static double[] Fit(List<TraceKeys> keys, Func<TraceKeys, double> value)
    {
        double mi = keys.Average(k => (double)k.Inline), mx = keys.Average(k => (double)k.Crossline), mv = keys.Average(value);
        double sii = 0, sxx = 0, six = 0, siv = 0, sxv = 0;
        foreach (var k in keys)
        {
            double i = k.Inline - mi, x = k.Crossline - mx, v = value(k) - mv;
            sii += i * i;
            sxx += x * x;
            six += i * x;
            siv += i * v;
            sxv += x * v;
        }
        double det = sii * sxx - six * six;
        double c1 = 0, c2 = 0;
        if (sii > 0 && sxx > 0 && det != 0)
        {
            c1 = (siv * sxx - sxv * six) / det;
            c2 = (sxv * sii - siv * six) / det;
        }
        else if (sii > 0)
            c1 = siv / sii;
        else if (sxx > 0)
            c2 = sxv / sxx;
        return new[] { mv - c1 * mi - c2 * mx, c1, c2 };
    }
}
