// Stand-in for the volume storage of the native OpenVDS wrapper (OpenVDSInterop). A volume is one
// plain file (PlainVolumeFile.cs) with the magic "VDSSTUB1", the JSON header VdsHeader and the
// samples with axis 0 (samples) fastest, then axis 1, then axis 2.
using System.Buffers.Binary;
using System.Text;

namespace OpenVDSInterop;

internal sealed class VdsAxis
{
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public int Count { get; set; }
    public float Min { get; set; }
    public float Max { get; set; }
}

/// <summary>Everything the wrapper returns besides the samples.</summary>
internal sealed class VdsHeader
{
    public bool Is2D { get; set; }
    /// <summary>Axis 0 is the sample axis; 2D volumes have two axes, 3D volumes three (crossline, inline).</summary>
    public List<VdsAxis> Axes { get; set; } = new();
    /// <summary>World position of annotation (inline 0, crossline 0) and the world step per inline and crossline number.</summary>
    public double[] Origin { get; set; } = { 0, 0 };
    public double[] InlineSpacing { get; set; } = { 0, 0 };
    public double[] CrosslineSpacing { get; set; } = { 0, 0 };
    public string SpaceUnit { get; set; } = "m";
    public string CrsWkt { get; set; } = "";
    public int LodLevels { get; set; }
    public int BrickSize { get; set; } = 64;
    public string CompressionMethod { get; set; } = "none";
    public float ValueRangeMin { get; set; }
    public float ValueRangeMax { get; set; }
    public float NoValue { get; set; }
    public bool UseNoValue { get; set; }
    /// <summary>Samples are always float32; OpenVDSReader reads codes 3 to 6 as float32.</summary>
    public int VolumeDataFormat { get; set; } = 5;
    public string InputFileName { get; set; } = "";
    /// <summary>0 when the SEG-Y headers below are big-endian, 1 when little-endian.</summary>
    public int SegyEndianness { get; set; }
    public byte[]? TextualHeader { get; set; }
    public byte[]? BinaryHeader { get; set; }
    /// <summary>240 bytes per trace, in trace order (axis 1 fastest, then axis 2).</summary>
    public byte[]? TraceHeaders { get; set; }
    public byte[]? TraceFlags { get; set; }
    /// <summary>2D only: x,y per trace, interleaved.</summary>
    public double[]? TracePositions { get; set; }
    public double[]? VerticalOffsets { get; set; }
    public int[]? EnsembleNumbers { get; set; }
    public int[]? SourcePointNumbers { get; set; }

    public int TraceCount => Axes.Skip(1).Aggregate(1, (n, a) => n * a.Count);
    public long SampleCount => (long)TraceCount * Axes[0].Count;
}

internal sealed class VdsFile
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("VDSSTUB1");
    private float[]? _samples;

    public string Path { get; }
    public VdsHeader Header { get; }

    private VdsFile(string path, VdsHeader header, float[]? samples)
    {
        Path = path;
        Header = header;
        _samples = samples;
    }

    /// <summary>Reads the header; the samples are read on first use.</summary>
    public static VdsFile Open(string path)
    {
        using var stream = File.OpenRead(path);
        return new VdsFile(path, PlainVolumeFile.ReadHeader<VdsHeader>(stream, Magic, path, "VDS"), null);
    }

    public static VdsFile Create(string path, VdsHeader header, float[] samples)
    {
        var file = new VdsFile(path, header, samples);
        file.Save();
        return file;
    }

    public float[] Samples
    {
        get
        {
            if (_samples == null)
            {
                using var stream = File.OpenRead(Path);
                PlainVolumeFile.SkipHeader(stream);
                _samples = PlainVolumeFile.ReadSamples(stream, Header.SampleCount);
            }
            return _samples;
        }
    }

    /// <summary>Writes header and samples to a new file, then moves it over the old one.</summary>
    public void Save()
    {
        var samples = Samples;
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var temp = Path + ".tmp";
        using (var stream = File.Create(temp))
            PlainVolumeFile.Write(stream, Magic, Header, samples);
        File.Move(temp, Path, true);
    }
}

/// <summary>Reads a SEG-Y header field: position is 1-based, width 1 (unsigned), 2 or 4 bytes (signed).</summary>
internal static class HeaderField
{
    public static int Read(byte[] header, int position, int width, bool littleEndian)
    {
        var span = header.AsSpan(position - 1, width);
        return width switch
        {
            1 => span[0],
            2 => littleEndian ? BinaryPrimitives.ReadInt16LittleEndian(span) : BinaryPrimitives.ReadInt16BigEndian(span),
            4 => littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(span) : BinaryPrimitives.ReadInt32BigEndian(span),
            _ => throw new ArgumentOutOfRangeException(nameof(width), width, "Header fields are 1, 2 or 4 bytes wide.")
        };
    }
}
