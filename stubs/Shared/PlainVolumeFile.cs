// Shared by the OpenVDSInterop and OpenZGY stand-ins (compiled into each): the plain file a volume
// is kept in. The 8 ASCII bytes of the format's magic, a little-endian int32 with the length of the
// UTF-8 JSON header that follows, then every sample as a little-endian float32.
using System.Buffers.Binary;
using System.Text.Json;

internal static class PlainVolumeFile
{
    public static void Write<THeader>(Stream stream, byte[] magic, THeader header, float[] samples)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        stream.Write(magic);
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, json.Length);
        stream.Write(length);
        stream.Write(json);
        var bytes = new byte[samples.Length * 4L];
        for (long i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan((int)(i * 4)), samples[i]);
        stream.Write(bytes);
    }

    /// <summary>Checks the magic and reads the header; the stream is left at the first sample.</summary>
    public static THeader ReadHeader<THeader>(Stream stream, byte[] magic, string path, string kind)
    {
        var start = new byte[12];
        if (stream.Read(start, 0, 12) != 12 || !start.AsSpan(0, 8).SequenceEqual(magic))
            throw new InvalidDataException($"{path} is not a {kind} volume.");
        var json = new byte[BinaryPrimitives.ReadInt32LittleEndian(start.AsSpan(8))];
        stream.ReadExactly(json);
        return JsonSerializer.Deserialize<THeader>(json) ?? throw new InvalidDataException($"{path} has no {kind} header.");
    }

    /// <summary>Moves the stream past the header to the first sample.</summary>
    public static void SkipHeader(Stream stream)
    {
        var start = new byte[12];
        stream.ReadExactly(start);
        stream.Seek(12 + BinaryPrimitives.ReadInt32LittleEndian(start.AsSpan(8)), SeekOrigin.Begin);
    }

    /// <summary>Reads count samples from the stream's position.</summary>
    public static float[] ReadSamples(Stream stream, long count)
    {
        var bytes = new byte[count * 4];
        stream.ReadExactly(bytes);
        var samples = new float[count];
        for (long i = 0; i < samples.Length; i++)
            samples[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan((int)(i * 4)));
        return samples;
    }

    /// <summary>A plain path or a file:// URL gives the local path; any other URL (cloud storage) gives null.</summary>
    public static string? LocalPath(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
            return uri.LocalPath;
        return url.Contains("://") ? null : url;
    }
}
