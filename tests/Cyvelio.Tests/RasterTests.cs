using ArcGIS.Core.Data.Raster;
using OSGeo.GDAL;

namespace Cyvelio.Tests;

/// <summary>The raster calculator, time/depth conversion and GeoTIFF jobs over the GDAL stand-in.</summary>
public class RasterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raster-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A Float32 GeoTIFF in the test folder: rows from the top, cells of the given size from (x0, yTop).</summary>
    private string WriteTiff(string name, float[,] rows, double x0, double yTop, double cell, double? noData = null, int epsg = 32631)
    {
        int h = rows.GetLength(0), w = rows.GetLength(1);
        var path = Path.Combine(_dir, name);
        Gdal.AllRegister();
        using var ds = Gdal.GetDriverByName("GTiff").Create(path, w, h, 1, DataType.GDT_Float32, null);
        ds.SetGeoTransform(new[] { x0, cell, 0, yTop, 0, -cell });
        ds.SetProjection($"EPSG:{epsg}");
        var band = ds.GetRasterBand(1);
        if (noData.HasValue) band.SetNoDataValue(noData.Value);
        band.WriteRaster(0, 0, w, h, rows.Cast<float>().ToArray(), w, h, 0, 0);
        return path;
    }

    private Raster Open(string name) => new RasterConnection(_dir, name).getRaster();

    private static float[,] Read(Raster raster)
    {
        var block = raster.CreatePixelBlock(raster.GetWidth(), raster.GetHeight());
        raster.Read(0, 0, block);
        var cells = (float[,])block.GetPixelData(0, true);
        var rows = new float[raster.GetHeight(), raster.GetWidth()];
        for (int r = 0; r < rows.GetLength(0); r++)
            for (int c = 0; c < rows.GetLength(1); c++)
                rows[r, c] = cells[c, r];
        return rows;
    }

    [Fact]
    public void CalculatorSubtractsTwoRastersIntoANewGeoTiff()
    {
        WriteTiff("a.tif", new float[,] { { 10, 20 }, { 30, 40 } }, 1000, 2000, 10);
        WriteTiff("b.tif", new float[,] { { 1, 2 }, { 3, 4 } }, 1000, 2000, 10);
        var p = new RasterCalculationParameters
        {
            RasterA = Open("a.tif"), RasterB = Open("b.tif"), Operation = RasterCalculatorOperation.SubtractAB,
            OutputWorkspace = _dir, OutputRasterFile = "out",
        };

        var (ok, message) = new RasterCalculatorService().PerformCalculation(p);

        Assert.True(ok, message);
        Assert.Equal("out.tif", p.OutputRasterFile);
        Assert.Equal(new float[,] { { 9, 18 }, { 27, 36 } }, Read(Open("out.tif")));
    }
}
