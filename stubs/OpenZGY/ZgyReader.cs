// Stand-in for the native OpenZGY reader (OpenZGY.ZgyReader): opens a volume written by the
// ZgyWriter stand-in and returns what was written: sizes, annotation, units, corners and the
// samples at each level of detail.
namespace OpenZGY;

public class ZgyReader : IDisposable
{
    private readonly ZgyHeader _header;
    private float[]? _samples;

    private ZgyReader(ZgyHeader header, float[] samples)
    {
        _header = header;
        _samples = samples;
    }

    public static ZgyReader open(string filename, string? connection)
    {
        var (header, samples) = ZgyFile.Read(ZgyFile.LocalPath(filename));
        return new ZgyReader(header, samples);
    }

    public long[] Size => _header.Size;
    public long[] BrickSize => _header.BrickSize;
    public string DataType => _header.DataType;
    public string ZUnitDimension => _header.ZUnitDimension;
    public string ZUnitName => _header.ZUnitName;
    public double ZUnitFactor => _header.ZUnitFactor;
    public string HUnitDimension => _header.HUnitDimension;
    public string HUnitName => _header.HUnitName;
    public double HUnitFactor => _header.HUnitFactor;
    public float[] AnnotationStart => new[] { _header.InlStart, _header.CrlStart };
    public float[] AnnotationInc => new[] { _header.InlInc, _header.CrlInc };
    public float ZStart => _header.ZStart;
    public float ZInc => _header.ZInc;
    public double[][] Corners => _header.Corners;
    public int NLods => _header.NLods;

    /// <summary>
    /// Reads size samples from start (both in units of level lod, sample index fastest). Level
    /// lod averages each 2^lod cube of level 0 when the volume was finalized with an average
    /// decimation, else takes its first sample.
    /// </summary>
    public float[] Read(long[] start, long[] size, int lod)
    {
        var samples = _samples ?? throw new ObjectDisposedException(nameof(ZgyReader));
        if (lod < 0 || lod >= _header.NLods)
            throw new ArgumentOutOfRangeException(nameof(lod), lod, $"The volume has {_header.NLods} levels of detail.");
        var total = _header.Size;
        long f = 1L << lod;
        bool average = _header.Decimation.Any(d => d.Contains("Average", StringComparison.OrdinalIgnoreCase));
        var result = new float[size[0] * size[1] * size[2]];
        long n = 0;
        for (long i = start[0]; i < start[0] + size[0]; i++)
            for (long j = start[1]; j < start[1] + size[1]; j++)
                for (long k = start[2]; k < start[2] + size[2]; k++)
                {
                    double sum = 0;
                    long count = 0;
                    for (long a = i * f; a < Math.Min((i + 1) * f, total[0]) && (average || a == i * f); a++)
                        for (long b = j * f; b < Math.Min((j + 1) * f, total[1]) && (average || b == j * f); b++)
                            for (long c = k * f; c < Math.Min((k + 1) * f, total[2]) && (average || c == k * f); c++)
                            {
                                sum += samples[(a * total[1] + b) * total[2] + c];
                                count++;
                            }
                    result[n++] = count == 0 ? 0 : (float)(sum / count);
                }
        return result;
    }

    public void Close()
    {
        _samples = null;
    }

    public void Dispose()
    {
        Close();
    }
}
