using Cyvelio.SeismicDataAccessor;

namespace Cyvelio.Tests;

/// <summary>The add-in's VDS reader over the native wrapper stand-ins.</summary>
public class NativeStandInTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, removed again in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("native-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes cube.sgy and converts it to cube.vds in the same folder, failing the test with the
    /// converter's error text if conversion fails. Fixed file names allow only one conversion per
    /// test.
    /// </summary>
    private string ConvertToVds(List<SegyFile.TraceSpec> traces)
    {
        var segy = SegyFile.Write(Path.Combine(_dir, "cube.sgy"), traces);
        var vds = Path.Combine(_dir, "cube.vds");
        var result = SegyInterop.Utils.ConvertSegyToVds([segy], vds, false, null, "", 2, "none", 0, false, 0, 1, false,
            "inlinenumber", "ms", "", false, false, "", false);
        Assert.True(result.isSuccess, result.errorOrResult);
        return vds;
    }

    [Fact]
    public void VdsAdapterReadsTracesOfAConvertedCube()
    {
        using var adapter = new VdsAdapter(ConvertToVds(SegyFile.Cube()));

        Assert.Equal(6, adapter.GetTraceCount());
        Assert.Equal(5, adapter.GetNumberOfSamplesPerTrace());
        Assert.Equal(Segy.Dimension.Dimension3D, adapter.GetDimension());
        Assert.Equal(Segy.Endian.BIG, adapter.GetEndianness());
        // Reads the two-byte binary-header field at byte 3217, the sample interval in SEG-Y.
        Assert.Equal(4000, adapter.GetBinaryHeaderValue(3217, 2));
        // Byte positions are 1-based. Trace 4's field at 193 holds crossline 102, the trace the
        // dead-trace test removes.
        Assert.Equal(102, adapter.GetTraceHeaderValue(4, 193, 4));
        // Traces 2 to 4 run over the end of the first inline into the second.
        Assert.Equal(new[] { 20f, 30f, 40f }, adapter.GetTraces(2, 5).Select(t => t.samples[0]));
        Assert.Equal(42, adapter.GetSample(4, 2));
        // A coordinate written as an IBM float (100.0) is decoded as one.
        var header = adapter.GetTraceHeader(0);
        // Byte offset 180 is the 0-based start of the field that ReadFloatFieldFromHeader
        // addresses as 1-based position 181.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(180), 0x42640000);
        Assert.Equal(100.0, adapter.ReadFloatFieldFromHeader(header, 181, 4, isIBMFloat: true));
    }

    [Fact]
    public void VdsAdapterGivesNoHeaderValueForADeadTrace()
    {
        // Drops the trace at inline 12, crossline 102, which becomes trace 4 of the converted
        // grid.
        var traces = SegyFile.Cube().Where(t => !(t.Inline == 12 && t.Crossline == 102)).ToList();
        using var adapter = new VdsAdapter(ConvertToVds(traces));

        // The count still covers the full grid of 6, since the missing trace is kept as a dead
        // one.
        Assert.Equal(6, adapter.GetTraceCount());
        // A dead trace reads int.MinValue in place of a header value, while trace 5 after it still
        // reads inline 12.
        Assert.Equal(int.MinValue, adapter.GetTraceHeaderValue(4, 189, 4));
        Assert.Equal(12, adapter.GetTraceHeaderValue(5, 189, 4));
        // A dead trace comes back with flag 0.
        Assert.Equal(0, adapter.GetTraces(4, 5)[0].flag);
    }
}
