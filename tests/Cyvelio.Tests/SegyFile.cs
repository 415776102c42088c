using System.Buffers.Binary;
using System.Text;

namespace Cyvelio.Tests;

/// <summary>Writes small SEG-Y files for the tests: big-endian, IEEE float samples (format 5).</summary>
internal static class SegyFile
{
    public record TraceSpec(int Inline, int Crossline, int X, int Y, float[] Samples);

    public static string Write(string path, IReadOnlyList<TraceSpec> traces, short scalar = -100,
                               short sampleIntervalUs = 4000, short revision = 1, string text = "C 1 TEST SEGY")
    {
        int ns = traces[0].Samples.Length;
        using var stream = new MemoryStream();
        stream.Write(Encoding.ASCII.GetBytes(text.PadRight(3200)));
        var bin = new byte[400];
        BinaryPrimitives.WriteInt16BigEndian(bin.AsSpan(16), sampleIntervalUs);
        BinaryPrimitives.WriteInt16BigEndian(bin.AsSpan(20), (short)ns);
        BinaryPrimitives.WriteInt16BigEndian(bin.AsSpan(24), 5);
        BinaryPrimitives.WriteInt16BigEndian(bin.AsSpan(54), 1);
        bin[300] = (byte)revision;
        stream.Write(bin);
        foreach (var t in traces)
        {
            var h = new byte[240];
            BinaryPrimitives.WriteInt16BigEndian(h.AsSpan(70), scalar);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(72), t.X);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(76), t.Y);
            BinaryPrimitives.WriteInt16BigEndian(h.AsSpan(114), (short)ns);
            BinaryPrimitives.WriteInt16BigEndian(h.AsSpan(116), sampleIntervalUs);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(180), t.X);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(184), t.Y);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(188), t.Inline);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(192), t.Crossline);
            stream.Write(h);
            foreach (var s in t.Samples)
            {
                var b = new byte[4];
                BinaryPrimitives.WriteSingleBigEndian(b, s);
                stream.Write(b);
            }
        }
        File.WriteAllBytes(path, stream.ToArray());
        return path;
    }

    /// <summary>A 2 x 3 cube, inlines 10 and 12, crosslines 100..104 step 2; sample k of trace n is n*10+k.</summary>
    public static List<TraceSpec> Cube()
    {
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
