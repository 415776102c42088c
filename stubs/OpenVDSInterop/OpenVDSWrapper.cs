// Stand-in for the native C++/CLI OpenVDS wrapper class OpenVDSInterop.OpenVDSWrapper. It opens a
// volume kept in the plain file format of VdsFile.cs (local paths and file:// URLs only) and
// returns its axes, samples, trace metadata and SEG-Y headers; the setters write the file back.
namespace OpenVDSInterop;

/// <summary>One axis of a volume: axis 0 holds the samples.</summary>
public class AxisDescriptor
{
    public string name { get; init; } = "";
    public string unit { get; init; } = "";
    public int count { get; init; }
    public float min { get; init; }
    public float max { get; init; }
    /// <summary>Annotation step between neighbouring indices (0 for a single-index axis).</summary>
    public float step { get; init; }
}

public class OpenVDSWrapper : IDisposable
{
    /// <summary>A metadata key of a volume (category, name and value type).</summary>
    public class MetadataKeyInfo
    {
        public string Category { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
    }

    private VdsFile? _file;
    private string _error = "";

    public OpenVDSWrapper(string url) : this(url, "")
    {
    }

    /// <summary>Never throws: a volume that cannot be opened leaves IsInvalid true and GetError set.</summary>
    public OpenVDSWrapper(string url, string connectionString)
    {
        try
        {
            var path = PlainVolumeFile.LocalPath(url) ?? throw new NotSupportedException($"Only local VDS files can be opened here, not {url}.");
            _file = VdsFile.Open(path);
        }
        catch (Exception e)
        {
            _error = e.Message;
        }
    }

    private VdsFile File => _file ?? throw new InvalidOperationException(_error);
    private VdsHeader Header => File.Header;

    public bool IsInvalid() => _file == null;

    public string GetError() => _error;

    public void Dispose()
    {
        _file = null;
    }

    public bool Is2D() => Header.Is2D;

    public AxisDescriptor GetAxisDescriptor(int dimension)
    {
        var axis = Header.Axes[dimension];
        return new AxisDescriptor
        {
            name = axis.Name,
            unit = axis.Unit,
            count = axis.Count,
            min = axis.Min,
            max = axis.Max,
            step = axis.Count > 1 ? (axis.Max - axis.Min) / (axis.Count - 1) : 0
        };
    }

    /// <summary>Annotation value of an index along an axis.</summary>
    public float IndexToCoordinate(int dimension, int index)
    {
        var axis = GetAxisDescriptor(dimension);
        return axis.min + index * axis.step;
    }

    public int GetLodLevels() => Header.LodLevels;

    public int GetBrickSize() => Header.BrickSize;

    public string GetCompressionMethod() => Header.CompressionMethod;

    /// <summary>The stand-in writes samples uncompressed, so only "none" can be written back.</summary>
    public bool IsCompressionMethodSupported() =>
        string.IsNullOrEmpty(Header.CompressionMethod) || Header.CompressionMethod.Equals("none", StringComparison.OrdinalIgnoreCase);

    public int GetVolumeDataFormat() => Header.VolumeDataFormat;

    public float GetChannelValueRangeMin() => Header.ValueRangeMin;

    public float GetChannelValueRangeMax() => Header.ValueRangeMax;

    public float GetNoValue(int channel) => Header.NoValue;

    public bool IsChannelUseNoValue(int channel) => Header.UseNoValue;

    public string GetZUnit() => Header.Axes[0].Unit;

    public string GetSpaceUnit() => Header.SpaceUnit;

    public string GetCrsWkt() => Header.CrsWkt;

    public string GetInputFileName() => Header.InputFileName;

    public long GetFileSize() => new FileInfo(File.Path).Length;

    public double[] GetOrigin() => Header.Origin;

    public double[] GetInlineSpacing() => Header.InlineSpacing;

    public double[] GetCrosslineSpacing() => Header.CrosslineSpacing;

    public double[]? GetTracePositions() => Header.TracePositions;

    public double[]? GetVerticalOffsets() => Header.VerticalOffsets;

    public int[]? GetEnsembleNumbers() => Header.EnsembleNumbers;

    public int[]? GetSourcePointNumbers() => Header.SourcePointNumbers;

    public byte[]? GetTextualFileHeader() => Header.TextualHeader;

    public byte[]? GetBinaryHeader() => Header.BinaryHeader;

    public byte[]? GetAllSegyTraceHeaders() => Header.TraceHeaders;

    public byte[]? GetAllTraceFlags() => Header.TraceFlags;

    /// <summary>0 when the stored SEG-Y headers are big-endian, 1 when little-endian.</summary>
    public int GetSegyEndianness() => Header.SegyEndianness;

    /// <summary>Reads a field of a stored SEG-Y header in the byte order of the source file (1-based position).</summary>
    public int ReadField(byte[] header, int position, int width) => HeaderField.Read(header, position, width, Header.SegyEndianness != 0);

    /// <summary>
    /// Reads the box [min, max) at a level of detail. The index arrays run from the outermost axis
    /// to the sample axis ({trace, sample} in 2D, {axis 2, axis 1, sample} in 3D); level lod takes
    /// every 2^lod-th index. The result is laid out the same way, the sample index fastest.
    /// Returns null (see GetError) for a box outside the volume.
    /// </summary>
    public float[]? Read(int[] min, int[] max, int lod)
    {
        var axes = Header.Axes;
        int dims = axes.Count;
        if (lod < 0 || lod > Header.LodLevels)
        {
            _error = $"Level of detail {lod} is outside 0..{Header.LodLevels}.";
            return null;
        }
        int stride = 1 << lod;
        var lo = new int[3];
        var count = new int[3];
        var size = new int[3];
        for (int d = 0; d < dims; d++)
        {
            // Position d of the box arrays is axis dims-1-d; missing outer axes have size 1.
            int axis = dims - 1 - d;
            if (min[d] < 0 || max[d] > axes[axis].Count || min[d] >= max[d])
            {
                _error = $"Read box [{min[d]}, {max[d]}) is outside axis {axis} (0..{axes[axis].Count}).";
                return null;
            }
            lo[3 - dims + d] = min[d];
            count[3 - dims + d] = (max[d] - min[d] + stride - 1) / stride;
            size[3 - dims + d] = axes[axis].Count;
        }
        for (int d = 0; d < 3 - dims; d++)
        {
            count[d] = 1;
            size[d] = 1;
        }

        var samples = File.Samples;
        var result = new float[(long)count[0] * count[1] * count[2]];
        long n = 0;
        for (int a = 0; a < count[0]; a++)
            for (int b = 0; b < count[1]; b++)
            {
                long row = ((long)(lo[0] + a * stride) * size[1] + lo[1] + b * stride) * size[2];
                for (int c = 0; c < count[2]; c++)
                    result[n++] = samples[row + lo[2] + c * stride];
            }
        return result;
    }

    /// <summary>Writes data[sample, trace] into a 2D volume from (startTrace, startSample) on.</summary>
    public bool write2DDataValues(int startTrace, int startSample, int channel, float[,] data)
    {
        if (!Header.Is2D)
        {
            _error = "write2DDataValues needs a 2D volume.";
            return false;
        }
        int ns = Header.Axes[0].Count, nt = Header.Axes[1].Count;
        if (startSample + data.GetLength(0) > ns || startTrace + data.GetLength(1) > nt)
        {
            _error = "The data does not fit into the volume.";
            return false;
        }
        var samples = File.Samples;
        for (int t = 0; t < data.GetLength(1); t++)
            for (int s = 0; s < data.GetLength(0); s++)
                samples[(long)(startTrace + t) * ns + startSample + s] = data[s, t];
        File.Save();
        return true;
    }

    public void SetVerticalOffsets(double[] offsets)
    {
        Header.VerticalOffsets = offsets;
        File.Save();
    }

    public void SetTraceFlags(byte[] flags)
    {
        Header.TraceFlags = flags;
        File.Save();
    }

    public void SetBinaryHeader(byte[] binaryHeader)
    {
        Header.BinaryHeader = binaryHeader;
        File.Save();
    }

    /// <summary>
    /// Stores the 240-byte headers of all traces. A 2D volume that has no trace positions yet (a
    /// clone with a new trace count) takes them from the headers: source X/Y (bytes 73/77) with the
    /// coordinate scalar (71), the ensemble number (21) and the energy source point number (17).
    /// </summary>
    public void SetAllSegyTraceHeaders(byte[] traceHeaders)
    {
        var header = Header;
        header.TraceHeaders = traceHeaders;
        if (header.Is2D && header.TracePositions == null)
        {
            bool little = header.SegyEndianness != 0;
            int n = traceHeaders.Length / 240;
            var positions = new double[n * 2];
            var ensembles = new int[n];
            var sourcePoints = new int[n];
            for (int t = 0; t < n; t++)
            {
                var h = traceHeaders.AsSpan(t * 240, 240).ToArray();
                int scalar = HeaderField.Read(h, 71, 2, little);
                double factor = scalar < 0 ? 1.0 / -scalar : scalar > 0 ? scalar : 1.0;
                positions[2 * t] = HeaderField.Read(h, 73, 4, little) * factor;
                positions[2 * t + 1] = HeaderField.Read(h, 77, 4, little) * factor;
                ensembles[t] = HeaderField.Read(h, 21, 4, little);
                sourcePoints[t] = HeaderField.Read(h, 17, 4, little);
            }
            header.TracePositions = positions;
            header.EnsembleNumbers = ensembles;
            header.SourcePointNumbers = sourcePoints;
        }
        File.Save();
    }

    /// <summary>
    /// Creates a new 2D volume at url with the same sample count, a new vertical axis
    /// (zMin..zMax in zUnit) and traceCount traces annotated firstTrace..lastTrace, all samples 0.
    /// Headers, CRS and levels of detail are copied; per-trace metadata is left for the caller
    /// to set. The returned wrapper is invalid when the file cannot be written.
    /// </summary>
    public OpenVDSWrapper CloneToNewVdsWithNewZaxisAndTraceCount(string url, string connectionString, float zMin, float zMax, string zUnit,
        int traceCount, float firstTrace, float lastTrace, float minValue, float maxValue)
    {
        var source = Header;
        var path = PlainVolumeFile.LocalPath(url);
        if (path != null)
        {
            var header = new VdsHeader
            {
                Is2D = true,
                Axes =
                {
                    new VdsAxis { Name = source.Axes[0].Name, Unit = zUnit, Count = source.Axes[0].Count, Min = zMin, Max = zMax },
                    new VdsAxis { Name = source.Axes[1].Name, Unit = source.Axes[1].Unit, Count = traceCount, Min = firstTrace, Max = lastTrace }
                },
                SpaceUnit = source.SpaceUnit,
                CrsWkt = source.CrsWkt,
                LodLevels = source.LodLevels,
                BrickSize = source.BrickSize,
                CompressionMethod = IsCompressionMethodSupported() ? source.CompressionMethod : "none",
                ValueRangeMin = minValue,
                ValueRangeMax = maxValue,
                NoValue = source.NoValue,
                UseNoValue = source.UseNoValue,
                InputFileName = source.InputFileName,
                TextualHeader = source.TextualHeader,
                BinaryHeader = source.BinaryHeader
            };
            try
            {
                VdsFile.Create(path, header, new float[header.SampleCount]);
            }
            catch (Exception e)
            {
                _error = e.Message;
            }
        }
        return new OpenVDSWrapper(url, connectionString);
    }
}
