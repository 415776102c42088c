// Stand-in for the storage of the native OpenZGY library. A ZGY volume is one plain file
// (PlainVolumeFile.cs) with the magic "ZGYSTUB1", the JSON header ZgyHeader and the samples with
// the sample index fastest, then crossline, then inline.
using System.Text;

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
        using var stream = File.Create(path);
        PlainVolumeFile.Write(stream, Magic, header, samples);
    }

    public static (ZgyHeader Header, float[] Samples) Read(string path)
    {
        using var stream = File.OpenRead(path);
        var header = PlainVolumeFile.ReadHeader<ZgyHeader>(stream, Magic, path, "ZGY");
        return (header, PlainVolumeFile.ReadSamples(stream, header.Size[0] * header.Size[1] * header.Size[2]));
    }

    /// <summary>A plain path or a file:// URL gives the local path; cloud URLs are not reachable here.</summary>
    public static string LocalPath(string url) =>
        PlainVolumeFile.LocalPath(url) ?? throw new NotSupportedException($"Only local ZGY files can be opened here, not {url}.");
}
