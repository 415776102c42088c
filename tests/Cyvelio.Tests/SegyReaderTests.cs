/*
 * Writes small SEG-Y files to the temp folder and reads them back through the SDK's reader chain:
 * the binary header, a trace index of line numbers and positions, the vertical extent, cube
 * extents built from that index or scanned from the file, and a bulk read of a sub-cube. The
 * extents built from the index and vertical extent feed the bulk reader. Each test deletes the
 * files it wrote in a finally block. The theory checks how a positive or zero coordinate scalar
 * changes a trace's X.
 */
using Cyvelio.SegySDK.FileIO;
using Cyvelio.SegySDK.SegyIO;

namespace Cyvelio.Tests;

public class SegyReaderTests
{
    [Fact]
    public void ReadsIndexExtentsAndSamplesAsSegyToZgyDoes()
    {
        var path = SegyFile.Write(Path.Combine(Path.GetTempPath(), $"cube-{Guid.NewGuid():N}.sgy"), SegyFile.Cube());
        try
        {
            using var fileReader = new FileReader(path);
            var header = new SegyBinaryHeader(fileReader);
            Assert.Equal(SampleFormat.IeeeFloat4, header.SampleFormat);
            Assert.Equal(5, header.BinaryHeaderValues["SamplesPerTrace"]);

            var index = SeismicIndex.GenerateIndexFromSegyFile(fileReader);
            Assert.Equal(6, index.Count);
            Assert.Equal(12, index[4].InlineNo);
            Assert.Equal(102, index[4].CrosslineNo);
            Assert.Equal(500100.0, index[4].X, 6);
            Assert.Equal(6500050.0, index[4].Y, 6);

            var vertical = SeismicIndex.GetVerticalExtent(fileReader);
            Assert.Equal(5, vertical.Count);
            // The step is in seconds: the cube's 4000 µs sample interval gives 0.004.
            Assert.Equal(0.004, vertical.Step, 9);

            var extents = SeismicCubeExtents.GenerateFromSeismicIndex(index, vertical);
            // Inlines 10 and 12 give step 2 and count 2; crosslines 100, 102 and 104 give step 2
            // and count 3.
            Assert.Equal((10, 12, 2, 2), (extents.IExtent.First, extents.IExtent.Last, extents.IExtent.Step, extents.IExtent.Count));
            Assert.Equal((100, 104, 2, 3), (extents.JExtent.First, extents.JExtent.Last, extents.JExtent.Step, extents.JExtent.Count));
            // A scan of the file finds the same line ranges and steps.
            var scanned = SeismicCubeExtents.GenerateFromFile(fileReader);
            Assert.Equal((10, 12, 2, 100, 104, 2), (scanned.IExtent.First, scanned.IExtent.Last, scanned.IExtent.Step, scanned.JExtent.First, scanned.JExtent.Last, scanned.JExtent.Step));

            var reader = new SegyBulkReader(fileReader, extents, index);
            var cube = reader.Read(1, 1, 1, 1, 2, 3);
            // Sample k of trace n holds n*10+k, so these are samples 1 to 3 of traces 4 and 5
            // (inline 12, crosslines 102 and 104).
            Assert.Equal(new float[] { 41, 42, 43, 51, 52, 53 }, cube);

            // The same cube in IBM floats (format 1) reads the same samples.
            var ibmPath = SegyFile.Write(Path.ChangeExtension(path, ".ibm.sgy"), SegyFile.Cube(), ibm: true);
            using (var ibmReader = new FileReader(ibmPath))
                Assert.Equal(cube, new SegyBulkReader(ibmReader, extents).Read(1, 1, 1, 1, 2, 3));
            File.Delete(ibmPath);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(10, 25000.0)]
    [InlineData(0, 2500.0)]
    public void CoordinateScalarMultipliesWhenPositiveAndIsIgnoredWhenZero(short scalar, double x)
    {
        // One trace with a raw X of 2500; the theory's scalar is handed to the writer, so 10 gives
        // 2500 * 10 = 25000 and 0 leaves 2500.
        var traces = new List<SegyFile.TraceSpec> { new(1, 1, 2500, 100, new float[] { 0, 1 }) };
        var path = SegyFile.Write(Path.Combine(Path.GetTempPath(), $"scalar-{Guid.NewGuid():N}.sgy"), traces, scalar);
        try
        {
            using var fileReader = new FileReader(path);
            Assert.Equal(x, SeismicIndex.GenerateIndexFromSegyFile(fileReader)[0].X, 6);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
