// Stand-in for the native OpenZGY writer (OpenZGY.ZgyWriterArgs and OpenZGY.ZgyWriter): collects
// the written bricks in memory and stores the volume in the plain file format of ZgyFile.cs on
// Close. The add-in passes its own enums (sample type, unit dimension, decimation, finalize
// action); they are kept by name.
namespace OpenZGY;

public class ZgyWriterArgs
{
    internal string FileName { get; private set; } = "";
    internal ZgyHeader Header { get; } = new();

    public ZgyWriterArgs Filename(string filename)
    {
        FileName = filename;
        return this;
    }

    public ZgyWriterArgs Size(long inlines, long crosslines, long samples)
    {
        Header.Size = new[] { inlines, crosslines, samples };
        return this;
    }

    public ZgyWriterArgs BrickSize(long inlines, long crosslines, long samples)
    {
        Header.BrickSize = new[] { inlines, crosslines, samples };
        return this;
    }

    public ZgyWriterArgs DataType(Enum dataType)
    {
        Header.DataType = dataType.ToString();
        return this;
    }

    public ZgyWriterArgs ZUnit(Enum dimension, string name, double factor)
    {
        (Header.ZUnitDimension, Header.ZUnitName, Header.ZUnitFactor) = (dimension.ToString(), name, factor);
        return this;
    }

    public ZgyWriterArgs HUnit(Enum dimension, string name, double factor)
    {
        (Header.HUnitDimension, Header.HUnitName, Header.HUnitFactor) = (dimension.ToString(), name, factor);
        return this;
    }

    public ZgyWriterArgs InlStart(float value)
    {
        Header.InlStart = value;
        return this;
    }

    public ZgyWriterArgs InlInc(float value)
    {
        Header.InlInc = value;
        return this;
    }

    public ZgyWriterArgs CrlStart(float value)
    {
        Header.CrlStart = value;
        return this;
    }

    public ZgyWriterArgs CrlInc(float value)
    {
        Header.CrlInc = value;
        return this;
    }

    public ZgyWriterArgs ZStart(float value)
    {
        Header.ZStart = value;
        return this;
    }

    public ZgyWriterArgs ZInc(float value)
    {
        Header.ZInc = value;
        return this;
    }

    public ZgyWriterArgs Corners(double[][] corners)
    {
        Header.Corners = corners;
        return this;
    }
}

public class ZgyWriter : IDisposable
{
    private readonly string _path;
    private readonly ZgyHeader _header;
    private readonly float[] _samples;
    private bool _closed;

    private ZgyWriter(ZgyWriterArgs args)
    {
        _path = ZgyFile.LocalPath(args.FileName);
        _header = args.Header;
        _samples = new float[_header.Size[0] * _header.Size[1] * _header.Size[2]];
    }

    public static ZgyWriter Open(ZgyWriterArgs args) => new(args);

    /// <summary>Writes a box of size[0] x size[1] x size[2] samples (sample index fastest) at start.</summary>
    public void Write(long[] start, long[] size, float[] data)
    {
        var total = _header.Size;
        for (int d = 0; d < 3; d++)
            if (start[d] < 0 || start[d] + size[d] > total[d])
                throw new ArgumentOutOfRangeException(nameof(start), $"The box does not fit axis {d} of size {total[d]}.");
        long n = 0;
        for (long i = 0; i < size[0]; i++)
            for (long j = 0; j < size[1]; j++)
            {
                long row = ((start[0] + i) * total[1] + start[1] + j) * total[2] + start[2];
                Array.Copy(data, n, _samples, row, size[2]);
                n += size[2];
            }
    }

    /// <summary>
    /// Records the decimation of the levels of detail: one level more for every halving until
    /// the volume fits in one brick. The levels are computed when read.
    /// </summary>
    public void finalize(Array decimation, Func<long, long, bool>? progress, Enum action, bool force)
    {
        _header.Decimation = decimation.Cast<object>().Select(d => d.ToString() ?? "").ToArray();
        var size = (long[])_header.Size.Clone();
        int lods = 1;
        while (Enumerable.Range(0, 3).Any(d => size[d] > _header.BrickSize[d]))
        {
            for (int d = 0; d < 3; d++)
                size[d] = (size[d] + 1) / 2;
            lods++;
        }
        _header.NLods = lods;
        progress?.Invoke(_samples.Length, _samples.Length);
    }

    /// <summary>Stores the volume; later calls do nothing.</summary>
    public void Close()
    {
        if (_closed)
            return;
        _closed = true;
        ZgyFile.Write(_path, _header, _samples);
    }

    public void Dispose()
    {
        Close();
    }
}
