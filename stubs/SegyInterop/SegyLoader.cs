// Stand-in for the native C++/CLI SEG-Y wrapper class SegyInterop.SegyLoader. It reads a local
// SEG-Y file through the project's managed reader (006: FileReader for the bytes, SegyBinaryHeader
// for the sample format and count, SegyBulkReader for IBM floats) and adds what that reader lacks:
// fields in either byte order and the raw textual header bytes. Cloud URLs are not reachable here.
using System.Buffers.Binary;
using Cyvelio.SegySDK.FileIO;
using Cyvelio.SegySDK.SegyIO;
using OpenVDSInterop;

namespace SegyInterop;

public class SegyLoader : IDisposable
{
    private const int TraceHeaderSize = 240;

    private readonly FileReader _reader;
    private readonly bool _littleEndian;
    private SampleFormat _format;
    private int _samplesPerTrace = -1;
    private long _firstTrace;
    private long _traceCount;

    public SegyLoader(string file, bool littleEndian) : this(file, "", littleEndian)
    {
    }

    /// <summary>littleEndian sets the byte order used for header fields and samples.</summary>
    public SegyLoader(string url, string connectionString, bool littleEndian)
    {
        var path = PlainVolumeFile.LocalPath(url) ?? throw new NotSupportedException($"Only local SEG-Y files can be read here, not {url}.");
        _reader = new FileReader(path);
        _littleEndian = littleEndian;
    }

    public bool IsLittleEndian => _littleEndian;

    internal int SamplesPerTrace
    {
        get
        {
            Layout();
            return _samplesPerTrace;
        }
    }

    internal int FormatCode
    {
        get
        {
            Layout();
            return (int)_format;
        }
    }

    public ulong Size() => (ulong)_reader.GetFileSize();

    public byte[] ReadTextualHeader() => _reader.Load(0, 3200);

    public byte[] ReadBinaryHeader() => _reader.Load(3200, 400);

    /// <summary>Reads a header field: position is 1-based within the header, width 1, 2 or 4 bytes.</summary>
    public int ReadFieldFromHeader(byte[] header, int position, int width) => HeaderField.Read(header, position, width, _littleEndian);

    /// <summary>A 4-byte field flagged as IBM float is decoded as one; any other field is read as an integer.</summary>
    public double ReadFloatFieldFromHeader(byte[] header, int position, int width, bool isIBMFloat)
    {
        if (isIBMFloat && width == 4)
            return SegyBulkReader.IbmToDouble((uint)ReadFieldFromHeader(header, position, 4));
        return ReadFieldFromHeader(header, position, width);
    }

    public long GetNumberOfTraces()
    {
        Layout();
        return _traceCount;
    }

    public byte[] GetTraceHeader(long trace) => _reader.Load(TraceOffset(trace), TraceHeaderSize);

    /// <summary>Headers of traces start to end (end exclusive, clipped to the file).</summary>
    public byte[][] GetTraceHeaders(long start, long end)
    {
        end = Math.Min(end, GetNumberOfTraces());
        var headers = new byte[Math.Max(0, end - start)][];
        for (long t = start; t < end; t++)
            headers[t - start] = GetTraceHeader(t);
        return headers;
    }

    /// <summary>The whole trace as stored: header followed by the sample bytes.</summary>
    public byte[] GetRawTrace(long trace) => _reader.Load(TraceOffset(trace), TraceSize);

    public Trace GetTrace(long trace)
    {
        var raw = GetRawTrace(trace);
        var header = raw.AsSpan(0, TraceHeaderSize).ToArray();
        var samples = new float[_samplesPerTrace];
        int size = _format.GetSampleSize();
        for (int i = 0; i < samples.Length; i++)
            samples[i] = Decode(raw.AsSpan(TraceHeaderSize + i * size, size));
        // Trace identification code 2 (bytes 29-30) marks a dead trace.
        byte flag = (byte)(ReadFieldFromHeader(header, 29, 2) == 2 ? 0 : 1);
        return new Trace { header = header, samples = samples, flag = flag };
    }

    /// <summary>Traces start to end (end exclusive, clipped to the file).</summary>
    public Trace[] GetTraces(long start, long end)
    {
        end = Math.Min(end, GetNumberOfTraces());
        var traces = new Trace[Math.Max(0, end - start)];
        for (long t = start; t < end; t++)
            traces[t - start] = GetTrace(t);
        return traces;
    }

    public void Dispose()
    {
        _reader.Dispose();
    }

    private int TraceSize => TraceHeaderSize + _samplesPerTrace * _format.GetSampleSize();

    private long TraceOffset(long trace)
    {
        Layout();
        if (trace < 0 || trace >= _traceCount)
            throw new ArgumentOutOfRangeException(nameof(trace), trace, $"The file has {_traceCount} traces.");
        return _firstTrace + trace * TraceSize;
    }

    /// <summary>
    /// Sample format, samples per trace (binary header, else the first trace header) and the
    /// extended textual headers before the first trace, found once on first use.
    /// </summary>
    private void Layout()
    {
        if (_samplesPerTrace >= 0)
            return;
        var binary = new SegyBinaryHeader(_reader);
        _format = binary.SampleFormat;
        if (_format.GetSampleSize() == 0)
            throw new NotSupportedException($"Unknown SEG-Y sample format code {binary.BinaryHeaderValues["DataSampleFormatCode"]}.");
        _firstTrace = 3600 + 3200L * Math.Max(0, binary.BinaryHeaderValues["ExtendedTextHeaderRecords"]);
        int samples = binary.BinaryHeaderValues["SamplesPerTrace"];
        if (samples <= 0 && _reader.GetFileSize() >= _firstTrace + TraceHeaderSize)
            samples = (ushort)ReadFieldFromHeader(_reader.Load(_firstTrace, TraceHeaderSize), 115, 2);
        _samplesPerTrace = Math.Max(0, samples);
        _traceCount = Math.Max(0, (_reader.GetFileSize() - _firstTrace) / TraceSize);
    }

    private float Decode(ReadOnlySpan<byte> b)
    {
        bool le = _littleEndian;
        switch (_format)
        {
            case SampleFormat.IBMFloat4:
                return (float)SegyBulkReader.IbmToDouble(le ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b));
            case SampleFormat.IeeeFloat4:
                return le ? BinaryPrimitives.ReadSingleLittleEndian(b) : BinaryPrimitives.ReadSingleBigEndian(b);
            case SampleFormat.IeeeFloat8:
                return (float)(le ? BinaryPrimitives.ReadDoubleLittleEndian(b) : BinaryPrimitives.ReadDoubleBigEndian(b));
            case SampleFormat.INT4:
                return le ? BinaryPrimitives.ReadInt32LittleEndian(b) : BinaryPrimitives.ReadInt32BigEndian(b);
            case SampleFormat.UINT4:
                return le ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
            case SampleFormat.INT2:
                return le ? BinaryPrimitives.ReadInt16LittleEndian(b) : BinaryPrimitives.ReadInt16BigEndian(b);
            case SampleFormat.UINT2:
                return le ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);
            case SampleFormat.INT1:
                return (sbyte)b[0];
            case SampleFormat.UINT1:
                return b[0];
            default:
                throw new NotSupportedException($"SEG-Y sample format {_format} is not supported.");
        }
    }
}
