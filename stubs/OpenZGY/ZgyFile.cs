// Stand-in for the storage of the native OpenZGY library. A ZGY volume is one plain file: the 8
// ASCII bytes "ZGYSTUB1", a little-endian int32 with the length of the UTF-8 JSON header
// (ZgyHeader), then every sample as a little-endian float32, the sample index fastest, then
// crossline, then inline.
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace OpenZGY;

internal sealed class ZgyHeader
{
    /// <summary>Inline, crossline and sample counts.</summary>
    public long[] Size { get; set; } = { 0, 0, 0 };
    public long[] BrickSize { get; set; } = { 64, 64, 64 };
    public string DataType { get; set; } = "";
    public string ZUnitDimension { get; set; } = "";
    public string ZUnitName { get; set; } = "";
    public double ZUnitFactor { get; set; } = 1;
    public string HUnitDimension { get; set; } = "";
    public string HUnitName { get; set; } = "";
    public double HUnitFactor { get; set; } = 1;
    public float InlStart { get; set; }
    public float InlInc { get; set; } = 1;
    public float CrlStart { get; set; }
    public float CrlInc { get; set; } = 1;
    public float ZStart { get; set; }
    public float ZInc { get; set; } = 1;
    /// <summary>World x,y of (first inline, first crossline), (last, first), (first, last), (last, last).</summary>
    public double[][] Corners { get; set; } = Array.Empty<double[]>();
    /// <summary>Decimation used for the levels of detail above 0; empty until finalize.</summary>
    public string[] Decimation { get; set; } = Array.Empty<string>();
    public int NLods { get; set; } = 1;
}

internal static class ZgyFile
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ZGYSTUB1");

    public static void Write(string path, ZgyHeader header, float[] samples)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        using var stream = File.Create(path);
        stream.Write(Magic);
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, json.Length);
        stream.Write(length);
        stream.Write(json);
        var bytes = new byte[samples.Length * 4L];
        for (long i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan((int)(i * 4)), samples[i]);
        stream.Write(bytes);
    }

    public static (ZgyHeader Header, float[] Samples) Read(string path)
    {
        using var stream = File.OpenRead(path);
        var start = new byte[12];
        if (stream.Read(start, 0, 12) != 12 || !start.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException($"{path} is not a ZGY volume.");
        var json = new byte[BinaryPrimitives.ReadInt32LittleEndian(start.AsSpan(8))];
        stream.ReadExactly(json);
        var header = JsonSerializer.Deserialize<ZgyHeader>(json) ?? throw new InvalidDataException($"{path} has no ZGY header.");
        var bytes = new byte[header.Size[0] * header.Size[1] * header.Size[2] * 4];
        stream.ReadExactly(bytes);
        var samples = new float[bytes.Length / 4];
        for (long i = 0; i < samples.Length; i++)
            samples[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan((int)(i * 4)));
        return (header, samples);
    }

    /// <summary>A plain path or a file:// URL gives the local path; cloud URLs are not reachable here.</summary>
    public static string LocalPath(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
            return uri.LocalPath;
        return url.Contains("://") ? throw new NotSupportedException($"Only local ZGY files can be opened here, not {url}.") : url;
    }
}
