/*
 * Tests the raster calculator and the time/depth conversion over small GeoTIFFs written through
 * GDAL into a per-test temporary folder. WriteTiff lays out Float32 grids with a chosen origin,
 * cell size and no-data value. Open and Cells read them back as ArcGIS rasters and as rows with
 * NaN for no-data. Calculator tests build parameters with Calculation and run the service with a
 * null logger. The conversion tests build a seabed velocity model from a raster or from lines,
 * then convert points and rasters between time and depth.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using OSGeo.GDAL;

namespace Cyvelio.Tests;

/// <summary>The raster calculator and the time/depth conversion, over GeoTIFFs of the GDAL stand-in.</summary>
public class RasterTests : IDisposable
{
    /// <summary>
    /// The no-data value written into the test bands; cells holding it read back as NaN through
    /// Cells.
    /// </summary>
    private const float NoData = -9999;
    /// <summary>
    /// The spatial reference of every test grid and feature class; its WKID 32631 is checked on
    /// converted output.
    /// </summary>
    private static readonly SpatialReference Utm31 = SpatialReferenceBuilder.CreateSpatialReference(32631);
    private readonly string _dir = Directory.CreateTempSubdirectory("raster-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A Float32 GeoTIFF in the test folder: rows from the top, square cells from (x0, yTop).</summary>
    private void WriteTiff(string name, float[,] rows, double x0 = 1000, double yTop = 2000, double cell = 10, bool noData = true)
    {
        // Height is the first dimension, so each inner array is one row from the top.
        int h = rows.GetLength(0), w = rows.GetLength(1);
        Gdal.AllRegister();
        using var ds = Gdal.GetDriverByName("GTiff").Create(Path.Combine(_dir, name), w, h, 1, DataType.GDT_Float32, null);
        // A GDAL geotransform with a negative y step, so rows run downward from yTop. A 2 x 2 grid
        // of 10 m cells from (1000, 2000) covers x 1000 to 1020 and y 1980 to 2000.
        ds.SetGeoTransform(new[] { x0, cell, 0, yTop, 0, -cell });
        ds.SetProjection(Utm31.Wkt);
        var band = ds.GetRasterBand(1);
        if (noData) band.SetNoDataValue(NoData);
        // Cast flattens the 2D array in row-major order, which matches GDAL's row-by-row buffer.
        band.WriteRaster(0, 0, w, h, rows.Cast<float>().ToArray(), w, h, 0, 0);
    }

    private Raster Open(string name) => new RasterConnection(_dir, name).getRaster();

    /// <summary>The cells of a raster as rows from the top; no-data cells read as NaN.</summary>
    private static float[,] Cells(Raster raster)
    {
        var rows = new float[raster.GetHeight(), raster.GetWidth()];
        for (int r = 0; r < rows.GetLength(0); r++)
            for (int c = 0; c < rows.GetLength(1); c++)
                rows[r, c] = raster.GetPixelValue(0, c, r) is float v ? v : float.NaN;
        return rows;
    }

    /// <summary>
    /// Output is always "out" in the test folder. A null b leaves RasterB unset for operations on A
    /// alone.
    /// </summary>
    private RasterCalculationParameters Calculation(RasterCalculatorOperation operation, string a = "a.tif", string b = "b.tif") => new()
    {
        RasterA = Open(a), RasterB = b == null ? null : Open(b), Operation = operation, OutputWorkspace = _dir, OutputRasterFile = "out",
    };

    // A logger of its own: the service would otherwise resolve one from GroundModelCore, which the module tests start and stop.
    private (bool Ok, string Message) Calculate(RasterCalculationParameters p) =>
        new RasterCalculatorService(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance).PerformCalculation(p);

    [Fact]
    public void CalculatorSubtractsTwoRastersIntoANewGeoTiff()
    {
        WriteTiff("a.tif", new float[,] { { 10, 20 }, { 30, 40 } });
        WriteTiff("b.tif", new float[,] { { 1, 2 }, { 3, 4 } });
        var p = Calculation(RasterCalculatorOperation.SubtractAB);

        var (ok, message) = Calculate(p);

        Assert.True(ok, message);
        // The service adds the .tif extension to the output name it was given.
        Assert.Equal("out.tif", p.OutputRasterFile);
        // Each cell is A minus B: 10-1, 20-2, 30-3, 40-4.
        Assert.Equal(new float[,] { { 9, 18 }, { 27, 36 } }, Cells(Open("out.tif")));
    }

    [Theory]
    [InlineData(RasterExtentType.FirstOf, 1000, 1040, 1960, 2000)]
    [InlineData(RasterExtentType.IntersectionOf, 1020, 1040, 1960, 1980)]
    [InlineData(RasterExtentType.UnionOf, 1000, 1060, 1940, 2000)]
    [InlineData(RasterExtentType.LastOf, 1020, 1060, 1940, 1980)]
    public void ExtentPolicyChoosesTheOutputExtent(RasterExtentType extentType, double xmin, double xmax, double ymin, double ymax)
    {
        // A covers x 1000 to 1040 and y 1960 to 2000; B, placed from (1020, 1980), covers x 1020
        // to 1060 and y 1940 to 1980. Their overlap is x 1020 to 1040 and y 1960 to 1980, and
        // their union is x 1000 to 1060 and y 1940 to 2000.
        WriteTiff("a.tif", new float[4, 4] { { 1, 1, 1, 1 }, { 1, 1, 1, 1 }, { 1, 1, 1, 1 }, { 1, 1, 1, 1 } });
        WriteTiff("b.tif", new float[4, 4] { { 2, 2, 2, 2 }, { 2, 2, 2, 2 }, { 2, 2, 2, 2 }, { 2, 2, 2, 2 } }, 1020, 1980);
        var p = Calculation(RasterCalculatorOperation.Add);
        p.ExtentType = extentType;

        Assert.True(Calculate(p).Ok);

        var e = Open("out.tif").GetExtent();
        Assert.Equal((xmin, xmax, ymin, ymax), (e.XMin, e.XMax, e.YMin, e.YMax));
    }

    [Theory]
    [InlineData(RasterCellSizeType.FirstOf, 10)]
    [InlineData(RasterCellSizeType.MinOf, 5)]
    [InlineData(RasterCellSizeType.MaxOf, 10)]
    [InlineData(RasterCellSizeType.MeanOf, 7.5)]
    [InlineData(RasterCellSizeType.LastOf, 5)]
    public void CellSizePolicyChoosesTheOutputCellSize(RasterCellSizeType cellSizeType, double cell)
    {
        // Both inputs span 30 m: A as 3 cells of 10 m, B as 6 cells of 5 m. The mean cell size is
        // 7.5, which gives 4 columns.
        WriteTiff("a.tif", new float[,] { { 1, 1, 1 }, { 1, 1, 1 }, { 1, 1, 1 } });
        WriteTiff("b.tif", new float[6, 6], cell: 5);
        // B is passed although the operation takes a constant, so its cell size still takes part
        // in the policy.
        var p = Calculation(RasterCalculatorOperation.MultiplyConstant, b: "b.tif");
        p.CellSizeType = cellSizeType;

        Assert.True(Calculate(p).Ok);

        var output = Open("out.tif");
        Assert.Equal((cell, cell), output.GetMeanCellSize().ToValueTuple());
        // The width is an int compared with a double, to 9 decimals: 3, 6 or 4 columns.
        Assert.Equal(30 / cell, output.GetWidth(), 9);
    }

    [Fact]
    public void NoDataInEitherInputGivesNoDataUnlessTreatedAsZero()
    {
        // B's 0 is a value, not no-data; a missing side treated as zero still takes part in A - B.
        WriteTiff("a.tif", new float[,] { { 10, NoData }, { 30, 40 } });
        WriteTiff("b.tif", new float[,] { { 0, 1.5f }, { NoData, 4 } });

        var p = Calculation(RasterCalculatorOperation.SubtractAB);
        Assert.True(Calculate(p).Ok);
        // 10 - 0 gives 10. A missing A or a missing B gives no-data. 40 - 4 gives 36.
        Assert.Equal(new float[,] { { 10, float.NaN }, { float.NaN, 36 } }, Cells(Open("out.tif")));

        p = Calculation(RasterCalculatorOperation.SubtractAB);
        p.TreatNoDataAsZero = true;
        Assert.True(Calculate(p).Ok);
        // Treated as zero, the missing A gives 0 - 1.5 = -1.5 and the missing B gives 30 - 0 = 30.
        Assert.Equal(new float[,] { { 10, -1.5f }, { 30, 36 } }, Cells(Open("out.tif")));

        // Bands with no no-data value: their zero cells, in A and in B, are values.
        WriteTiff("c.tif", new float[,] { { 0, 3 }, { 4, 5 } }, noData: false);
        WriteTiff("d.tif", new float[,] { { 1, 0 }, { 1, 1 } }, noData: false);
        p = Calculation(RasterCalculatorOperation.Add, "c.tif", "d.tif");
        Assert.True(Calculate(p).Ok);
        // 0+1, 3+0, 4+1 and 5+1: no cell is dropped for holding zero.
        Assert.Equal(new float[,] { { 1, 3 }, { 5, 6 } }, Cells(Open("out.tif")));
    }

    [Fact]
    public void CustomExpressionOverAAndBIsEvaluatedPerCell()
    {
        WriteTiff("a.tif", new float[,] { { 1, 2 }, { 3, 4 } });
        WriteTiff("b.tif", new float[,] { { 5, 6 }, { 7, 8 } });
        var p = Calculation(RasterCalculatorOperation.Custom);
        p.CustomExpression = "A * 2 + Max(A, B)";

        Assert.True(Calculate(p).Ok);
        // Per cell: 1*2+5 = 7, 2*2+6 = 10, 3*2+7 = 13, 4*2+8 = 16.
        Assert.Equal(new float[,] { { 7, 10 }, { 13, 16 } }, Cells(Open("out.tif")));
    }

    [Fact]
    public void CustomExpressionThatDoesNotParseIsRefusedBeforeAnyOutput()
    {
        WriteTiff("a.tif", new float[,] { { 1 } });
        WriteTiff("b.tif", new float[,] { { 2 } });
        var p = Calculation(RasterCalculatorOperation.Custom);
        p.CustomExpression = "A + * B)";

        var (ok, message) = Calculate(p);

        Assert.False(ok);
        Assert.StartsWith("Invalid custom expression", message);
        // The parse fails before any output file is created.
        Assert.False(File.Exists(Path.Combine(_dir, "out.tif")));
    }

    [Fact]
    public void GeodatabaseOutputIsRefused()
    {
        WriteTiff("a.tif", new float[,] { { 1 } });
        var p = Calculation(RasterCalculatorOperation.MultiplyByNegativeOne, b: null);
        // The output workspace is a path ending in .gdb.
        p.OutputWorkspace = Path.Combine(_dir, "out.gdb");

        var (ok, message) = Calculate(p);

        Assert.False(ok);
        Assert.Contains("Geodatabase output is not supported", message);
    }

    /// <summary>
    /// A seabed at 1000 ms two-way time (stored negative down, as an elevation), 1500 m/s water above
    /// it and 2000 m/s ground below, over a 2 x 2 grid of 10 m cells from (1000, 1980); or the
    /// given seabed value in the given unit.
    /// </summary>
    private SimpleSeabedVelocityModel SeabedModel(ZUnit unit = ZUnit.ms, float seabed = -1000)
    {
        // The file name carries the unit, so the ms and ft models in one test write separate
        // files.
        WriteTiff($"seabed-{unit}.tif", new float[,] { { seabed, seabed }, { seabed, seabed } });
        var model = new SimpleSeabedVelocityModel(new RasterZSource(new ProInputItem("seabed", _dir, $"seabed-{unit}.tif")), unit, 1500, 2000);
        // The model reads its seabed source in initialize, which must run before any conversion.
        model.initialize();
        return model;
    }

    [Fact]
    public void SeabedModelUsesWaterVelocityAboveTheSeabedAndGroundVelocityBelow()
    {
        VelocityModel model = SeabedModel();

        // Above the seabed: 600 ms is 0.3 s one-way at 1500 m/s, or 450 m; 1000 ms gives 750 m.
        // Below it: 1500 ms adds 0.25 s at 2000 m/s, so 750 + 500 = 1250 m.
        Assert.Equal(new double?[] { 450, 750, 1250 }, model.timesToDepths(1005, 1995, new double[] { 600, 1000, 1500 }, Utm31, false));
        // The inverse of the same model: 450 m back to 600 ms and 1250 m back to 1500 ms.
        Assert.Equal(new double?[] { 600, 1500 }, model.depthsToTimes(1005, 1995, new double[] { 450, 1250 }, Utm31, false));
        // A point outside the seabed grid gives no depth.
        Assert.Null(model.timeToDepth(5000, 5000, 600, Utm31, false));
        // The same seabed given in feet: 750 m is 2460.63 ft.
        var feet = SeabedModel(ZUnit.ft, -750 / 0.3048f).timesToDepths(1005, 1995, new double[] { 600, 1000, 1500 }, Utm31, false);
        // Rounding to 2 decimals absorbs the float error of the converted seabed value.
        Assert.Equal(new double[] { 450, 750, 1250 }, feet.Select(d => Math.Round(d!.Value, 2)));
    }

    [Fact]
    public void SeabedLinesGiveTheDepthNearALineWhenOneFeatureHasNoShape()
    {
        var gdb = Path.Combine(_dir, "seabed.gdb");
        using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb))))
        {
            var builder = new SchemaBuilder(geodatabase);
            // A polyline class with Z, in the same spatial reference as the query.
            builder.Create(new FeatureClassDescription("Seabed", new[] { FieldDescription.CreateStringField("Name", 20) },
                new ShapeDescription(GeometryType.Polyline, Utm31) { HasZ = true }));
            Assert.True(builder.Build());
            using var fc = geodatabase.OpenDataset<FeatureClass>("Seabed");
            using var empty = fc.CreateRowBuffer();
            // A row created with no shape; the source must skip it and still answer from the real
            // line.
            fc.CreateRow(empty).Dispose();
            using var line = fc.CreateRowBuffer();
            // A line at y 1990 from x 1000 to 1020, stored at z -1000.
            line["SHAPE"] = PolylineBuilderEx.CreatePolyline(new[] { new Coordinate3D(1000, 1990, -1000), new Coordinate3D(1020, 1990, -1000) }, Utm31);
            fc.CreateRow(line).Dispose();
        }
        var seabed = new InterpretLinesZSource(new ProInputItem("Seabed", gdb, "Seabed"));
        seabed.initialize();

        // The query point is 2 m from the line, and the depth comes back positive although the
        // line is stored at -1000.
        Assert.Equal(1000, seabed.getZ(1010, 1992, Utm31));
    }

    [Fact]
    public void FeatureClassInTimeIsConvertedToDepthIntoANewFeatureClass()
    {
        var model = SeabedModel();
        var gdb = Path.Combine(_dir, "horizons.gdb");
        using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb))))
        {
            var builder = new SchemaBuilder(geodatabase);
            builder.Create(new FeatureClassDescription("Top_time_ms", new[] { FieldDescription.CreateStringField("Name", 20) },
                new ShapeDescription(GeometryType.Point, Utm31) { HasZ = true }));
            Assert.True(builder.Build());
            using var fc = geodatabase.OpenDataset<FeatureClass>("Top_time_ms");
            using var row = fc.CreateRowBuffer();
            // A point at -1500 ms, stored negative down like the seabed raster.
            row["SHAPE"] = MapPointBuilderEx.CreateMapPoint(1015, 1985, -1500, Utm31);
            row["Name"] = "deep";
            fc.CreateRow(row).Dispose();
        }

        // The converted copy is written as a new class in the same geodatabase.
        var (ok, message) = DepthConvertUtils.depthConvertFeatureClass(ConversionType.TimeMsToDepthM, model, gdb, "Top_time_ms", gdb, "Top_depth_m");

        Assert.True(ok, message);
        using var output = new TableConnection(gdb, "Top_depth_m");
        using var cursor = output.featureClass.Search();
        Assert.True(cursor.MoveNext());
        var feature = (Feature)cursor.Current;
        Assert.Equal("deep", feature["Name"]);
        var point = (MapPoint)feature.GetShape();
        // x, y and the Name attribute carry over unchanged; 1500 ms becomes 1250 m and keeps its
        // negative sign.
        Assert.Equal((1015, 1985, -1250), (point.X, point.Y, point.Z));
    }

    [Fact]
    public void RasterInDepthIsConvertedToTimeIntoAnEmptyClone()
    {
        var model = SeabedModel();
        WriteTiff("top_depth_m.tif", new float[,] { { -450, -1250 }, { NoData, -750 } });
        var input = Open("top_depth_m.tif");
        // The conversion writes into an existing raster. This makes an empty clone of the input's
        // grid, with the same no-data value, named top_time_ms.
        Assert.True(GdalUtils.CreateEmptyRasterCloneGDAL(_dir, "top_time_ms", input, NoData));

        var (ok, message) = DepthConvertUtils.depthConvertRaster2(ConversionType.DepthMToTimeMs, model, input, _dir, "top_time_ms.tif", false);

        Assert.True(ok, message);
        var output = Open("top_time_ms.tif");
        // -450 m becomes -600 ms, -1250 becomes -1500, and -750 becomes -1000; the no-data cell
        // stays no-data.
        Assert.Equal(new float[,] { { -600, -1500 }, { float.NaN, -1000 } }, Cells(output));
        // The converted raster keeps the input's spatial reference.
        Assert.Equal(32631, output.GetSpatialReference().Wkid);
    }
}
