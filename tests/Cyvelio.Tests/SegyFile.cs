/*
 * Builds a SEG-Y file in memory and then writes it in one call: a 3200-byte ASCII text header
 * padded with spaces, a 400-byte binary header, then each trace as a 240-byte header followed by
 * 4-byte samples. The same I16 and I32 helpers write headers and samples, so a little-endian file
 * has little-endian headers as well. Cube supplies six traces whose sample values reveal the trace
 * index.
 */
using System.Buffers.Binary;
using System.Text;

namespace Cyvelio.Tests;

/// <summary>Writes small SEG-Y files for the tests: big-endian IEEE float samples (format 5), or little-endian and/or IBM float samples (format 1).</summary>
internal static class SegyFile
{
    public record TraceSpec(int Inline, int Crossline, int X, int Y, float[] Samples);

    public static string Write(string path, IReadOnlyList<TraceSpec> traces, short scalar = -100,
                               short sampleIntervalUs = 4000, short revision = 1, string text = "C 1 TEST SEGY",
                               bool littleEndian = false, bool ibm = false)
    {
        void I16(Span<byte> b, short v) { if (littleEndian) BinaryPrimitives.WriteInt16LittleEndian(b, v); else BinaryPrimitives.WriteInt16BigEndian(b, v); }
        void I32(Span<byte> b, int v) { if (littleEndian) BinaryPrimitives.WriteInt32LittleEndian(b, v); else BinaryPrimitives.WriteInt32BigEndian(b, v); }
        // The first trace's sample count goes into the binary header and into every trace header.
        int ns = traces[0].Samples.Length;
        using var stream = new MemoryStream();
        stream.Write(Encoding.ASCII.GetBytes(text.PadRight(3200)));
        var bin = new byte[400];
        // Offsets are 0-based within the binary header: 16 holds the sample interval, 20 the
        // sample count, 24 the format code and 54 the measurement system. The revision goes in the
        // byte at 300.
        I16(bin.AsSpan(16), sampleIntervalUs);
        I16(bin.AsSpan(20), (short)ns);
        I16(bin.AsSpan(24), (short)(ibm ? 1 : 5));
        I16(bin.AsSpan(54), 1);
        bin[300] = (byte)revision;
        stream.Write(bin);
        foreach (var t in traces)
        {
            var h = new byte[240];
            // Trace header offsets: 70 holds the coordinate scalar, 72 and 76 source X and Y, 114
            // and 116 sample count and interval, 180 and 184 CDP X and Y, 188 and 192 inline and
            // crossline. With scalar -100, X 50000000 reads as 500000.0.
            I16(h.AsSpan(70), scalar);
            I32(h.AsSpan(72), t.X);
            I32(h.AsSpan(76), t.Y);
            I16(h.AsSpan(114), (short)ns);
            I16(h.AsSpan(116), sampleIntervalUs);
            I32(h.AsSpan(180), t.X);
            I32(h.AsSpan(184), t.Y);
            I32(h.AsSpan(188), t.Inline);
            I32(h.AsSpan(192), t.Crossline);
            stream.Write(h);
            foreach (var s in t.Samples)
            {
                var b = new byte[4];
                I32(b, ibm ? (int)ToIbm(s) : BitConverter.SingleToInt32Bits(s));
                stream.Write(b);
            }
        }
        File.WriteAllBytes(path, stream.ToArray());
        return path;
    }

    /// <summary>IBM System/360 single: sign, base-16 exponent biased by 64, 24-bit fraction.</summary>
    private static uint ToIbm(float value)
    {
        // Zero is returned as an all-zero word.
        if (value == 0)
            return 0;
        double v = Math.Abs(value);
        int exponent = 64;
        // Normalises v into [1/16, 1). For 1.0 this gives v 0.0625 and exponent 65, so the result
        // is 0x41 << 24 | 0x100000 = 0x41100000. The fraction is truncated, not rounded.
        while (v >= 1) { v /= 16; exponent++; }
        while (v < 1.0 / 16) { v *= 16; exponent--; }
        return (value < 0 ? 0x80000000u : 0u) | (uint)exponent << 24 | (uint)(v * 16777216.0);
    }

    /// <summary>A 2 x 3 cube, inlines 10 and 12, crosslines 100..104 step 2; sample k of trace n is n*10+k.</summary>
    public static List<TraceSpec> Cube()
    {
        // Trace n has X 50000000 + 2500n and Y 650000000 + 1250n. After scalar -100 that is 25 m
        // east and 12.5 m north per trace.
        var traces = new List<TraceSpec>();
        int n = 0;
        foreach (var il in new[] { 10, 12 })
            foreach (var xl in new[] { 100, 102, 104 })
            {
                var samples = Enumerable.Range(0, 5).Select(k => (float)(n * 10 + k)).ToArray();
                traces.Add(new TraceSpec(il, xl, 50000000 + n * 2500, 650000000 + n * 1250, samples));
                n++;
            }
        return traces;
    }
}
