/*
 * Checks, through GdalUtils, that a small ZMap+ grid converts to a GeoTIFF. The GeoTIFF must open
 * as a raster with the expected size, value type and statistics, and a missing file must not open.
 */
using Cyvelio;

namespace Cyvelio.Tests;

public class GdalTests
{
    // A 3 x 2 ZMap+ grid, written column by column from the top; -9999 marks the one empty node.
    private const string ZMapGrid = """
        !
        @GRID FILE, GRID, 4
                20,     -9999,          ,         7,         1
                 2,         3,  1000.0000000,  1030.0000000,  2000.0000000,  2020.0000000
        0.0, 0.0, 0.0
        @
                   1.0000000           4.0000000
                   2.0000000       -9999.0000000
                   3.0000000           6.0000000

        """;

    [Fact]
    public void ConvertsZMapGridToGeoTiffAndReadsItsStatistics()
    {
        var dir = Directory.CreateTempSubdirectory("gdal-").FullName;
        try
        {
            var zmap = Path.Combine(dir, "grid.dat");
            var tiff = Path.Combine(dir, "grid.tif");
            File.WriteAllText(zmap, ZMapGrid);

            GdalUtils.ConvertZMapToTiff(zmap, tiff);

            Assert.True(GdalUtils.CanOpenAsRaster(tiff));
            var stats = GdalUtils.GetRasterStats(tiff);
            Assert.NotNull(stats);
            Assert.Equal((1, 2, 3), (stats.BandCount, stats.RowCount, stats.ColumnCount));
            Assert.Equal(7, stats.ValueType); // GDT_Float64
            Assert.Equal(1.0, stats.Minimum[0]);
            Assert.Equal(6.0, stats.Maximum[0]);
            // 3.2 is (1 + 2 + 3 + 4 + 6) / 5, so the -9999 node counts as no data, as the minimum
            // of 1 also shows.
            Assert.Equal(3.2, stats.Mean[0]!.Value, 9);
            // A path that does not exist gives false rather than an exception.
            Assert.False(GdalUtils.CanOpenAsRaster(Path.Combine(dir, "missing.tif")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
