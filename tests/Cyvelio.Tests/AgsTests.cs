/*
 * Tests for AGS text import and for adjusting borehole Z to a surface. Each test writes its AGS
 * text into a temporary directory, which is made for each test instance and deleted by Dispose. It
 * then scans that text, either through PathItem as the import does or with AGSTextScanner
 * directly. The checks cover validator findings, the merge precheck, merged output, the choice of
 * depth columns and depth logs. The Adjust Z test builds a file geodatabase and a small
 * hand-written GeoTIFF whose cells follow a known slope, so each expected Z can be worked out by
 * hand.
 */
using System.Globalization;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio;
using Cyvelio.GroundModel.Core.AGSAdjustZ;
using Cyvelio.UI.AdjustZ;

namespace Cyvelio.Tests;

/// <summary>
/// AGS files (scan, validate, merge) and adjusting borehole Z to a surface.
/// </summary>
public class AgsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ags").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private const string Loca =
        "\"GROUP\",\"LOCA\"\r\n" +
        "\"HEADING\",\"LOCA_ID\",\"LOCA_NATE\",\"LOCA_NATN\",\"LOCA_GL\"\r\n" +
        "\"UNIT\",\"\",\"m\",\"m\",\"m\"\r\n" +
        "\"TYPE\",\"ID\",\"2DP\",\"2DP\",\"2DP\"\r\n";

    private const string Geol =
        "\"GROUP\",\"GEOL\"\r\n" +
        "\"HEADING\",\"LOCA_ID\",\"GEOL_TOP\",\"GEOL_BASE\",\"GEOL_DESC\"\r\n" +
        "\"UNIT\",\"\",\"m\",\"m\",\"\"\r\n" +
        "\"TYPE\",\"ID\",\"2DP\",\"2DP\",\"X\"\r\n";

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Repeats the import's scan steps in order. It reads the groups, then marks the item SCAN_OK
    /// when the validator reports nothing and SCAN_WARNING otherwise, then calls Setup. After that,
    /// the tests read ReadSettings, IsInit and IsImportable.
    /// </summary>
    private static PathItem Scanned(string path)
    {
        var item = PathItem.FromFilePath(path, SpatialReferences.WGS84);
        item.Scanner.ReadGroups();
        item.ScanState = AGSScanValidator.Validate(item.Scanner).Count == 0 ? PathItem.SCAN_STATE.SCAN_OK : PathItem.SCAN_STATE.SCAN_WARNING;
        item.Setup();
        return item;
    }

    [Fact]
    public async Task AgsFileWithLocaAndDepthGroupScansAndReadsDepthLogs()
    {
        // The GEOL rows are out of depth order in the file: Clay from 1.5 m comes before Topsoil
        // from 0 m. BH2 has no GEOL rows at all.
        var path = Write("site.ags", Loca +
            "\"DATA\",\"BH1\",\"500000.00\",\"200000.00\",\"45.20\"\r\n" +
            "\"DATA\",\"BH2\",\"500010.00\",\"200010.00\",\"40.00\"\r\n\r\n" + Geol +
            "\"DATA\",\"BH1\",\"1.50\",\"4.00\",\"Clay\"\r\n" +
            "\"DATA\",\"BH1\",\"0.00\",\"1.50\",\"Topsoil\"\r\n");

        var item = Scanned(path);

        Assert.Equal(new[] { "LOCA", "GEOL" }, item.Scanner.GroupNames());
        Assert.Empty(AGSScanValidator.Validate(item.Scanner));
        Assert.True(item.IsInit && item.IsImportable);
        Assert.Equal(AGSLocationCoordinates.XY_COLUMNS.LOCA_NATE_LOCA_NATN, item.ReadSettings.XYColumns);
        Assert.Equal(AGSLocationCoordinates.Z_COLUMN.LOCA_GL, item.ReadSettings.ZColumn);
        Assert.Equal(("GEOL_TOP", "GEOL_BASE"), item.Scanner.GroupRows("GEOL").DepthColumnsWithData());

        var provider = new AGSProviderFile(item.Scanner, item.ReadSettings);
        // A heading the group does not have gets no log; the others are read.
        var logs = await provider.GetLogData("BH1", "GEOL", new List<string> { "GEOL_DESC", "GEOL_LEG" });

        var desc = Assert.Single(logs);
        Assert.Equal(LogCategory.Y_Depth_interval, desc.Category);
        // The values arrive Topsoil first, although Clay comes first in the file.
        Assert.Equal(new object[] { "Topsoil", "Clay" }, desc.LogValues.Select(v => v.Value));
        // Depths become elevations below ground level 45.20. Clay's top is 45.20 - 1.50 = 43.70
        // and its base is 45.20 - 4.00 = 41.20, both checked to six decimals.
        Assert.Equal(45.2 - 1.5, desc.LogValues[1].ZTop, 6);
        Assert.Equal(45.2 - 4.0, desc.LogValues[1].ZBase, 6);
    }

    [Fact]
    public async Task TwoAgsFilesMergeAndThePrecheckReportsADuplicateLoca()
    {
        // Files a and b hold different LOCA_IDs, while c repeats a's BH1 with other coordinates.
        // Only a has a GEOL group.
        var a = Write("a.ags", Loca + "\"DATA\",\"BH1\",\"1.00\",\"2.00\",\"3.00\"\r\n\r\n" + Geol + "\"DATA\",\"BH1\",\"0.00\",\"1.00\",\"Clay\"\r\n");
        var b = Write("b.ags", Loca + "\"DATA\",\"BH2\",\"4.00\",\"5.00\",\"6.00\"\r\n");
        var c = Write("c.ags", Loca + "\"DATA\",\"BH1\",\"7.00\",\"8.00\",\"9.00\"\r\n");
        var files = new List<PathItem> { Scanned(a), Scanned(b) };

        Assert.True(new MergedImportPrecheck().Validate(files).IsValid);
        // The merged scanner takes the scanners and their paths in the same order as the files.
        var merged = new MergedAGSScanner(files.Select(f => f.Scanner).ToList(), files.Select(f => f.Path).ToList());
        merged.ReadGroups();
        var output = Path.Combine(_dir, "merged.ags");
        await new AGSFileWriter().WriteAsync(merged, output);

        var reread = new AGSTextScanner(output);
        reread.ReadGroups();
        // GEOL survives the merge although b has none. LOCA rows keep file order: a's BH1, then
        // b's BH2.
        Assert.Equal(new[] { "LOCA", "GEOL" }, reread.GroupNames());
        Assert.Equal(new[] { "BH1", "BH2" }, reread.GroupRows("LOCA").GetDataColumn("LOCA_ID"));

        // Scanned gives fresh items here. Files a and c share BH1, which the precheck reports once
        // and which makes the pair invalid.
        var conflict = new MergedImportPrecheck().Validate(new List<PathItem> { Scanned(a), Scanned(c) });
        var duplicate = Assert.Single(conflict.DuplicateLocas);
        Assert.False(conflict.IsValid);
        Assert.Equal("BH1", duplicate.LocaId);
    }

    [Fact]
    public void A_loca_row_without_coordinates_is_a_warning_and_the_skip_plan_drops_it()
    {
        // BH2 has an empty easting and a northing that is not a number.
        var path = Write("nocoords.ags", Loca +
            "\"DATA\",\"BH1\",\"1.00\",\"2.00\",\"3.00\"\r\n" +
            "\"DATA\",\"BH2\",\"\",\"x\",\"3.00\"\r\n");
        var scanner = new AGSTextScanner(path);
        scanner.ReadGroups();

        var finding = Assert.Single(AGSScanValidator.Validate(scanner));

        Assert.Equal(ScanFindingKind.LocaMissingCoordinates, finding.Kind);
        Assert.Equal(ScanSeverity.Warning, finding.Severity);
        Assert.Equal(6, finding.FileLine);
        // Using the easting and northing columns, the skip plan drops BH2 alone and keeps BH1.
        Assert.Equal(new[] { "BH2" }, AgsImportSkipPlan.Compute(scanner, AGSLocationCoordinates.XY_COLUMNS.LOCA_NATE_LOCA_NATN).SkippedLocaIds);
    }

    [Fact]
    public void A_row_with_a_missing_field_is_reported_at_its_file_line_and_skipped_at_import()
    {
        var path = Write("short.ags", Loca + "\"DATA\",\"BH1\",\"1.00\",\"2.00\",\"3.00\"\r\n\r\n" + Geol +
            "\"DATA\",\"BH1\",\"0.00\",\"1.00\",\"Clay\"\r\n" +
            "\"DATA\",\"BH1\",\"1.00\",\"Sand\"\r\n");
        var scanner = new AGSTextScanner(path);
        scanner.ReadGroups();

        var finding = Assert.Single(AGSScanValidator.Validate(scanner));

        Assert.Equal(ScanFindingKind.DataRowMissingFields, finding.Kind);
        // RowIndexInGroup counts DATA rows from zero within the group, so the short row after Clay
        // is 1.
        Assert.Equal(("GEOL", 1, 12), (finding.GroupName, finding.RowIndexInGroup, finding.FileLine));

        // The per-file import: the group's field widths, then its rows but the flagged one.
        var geol = scanner.GroupRows("GEOL");
        geol.CalculateFieldWidth();
        Assert.Equal(AGSTableLines.DefaultStringFieldWidth, geol.FieldWidths[geol.Headers.IndexOf("GEOL_DESC")]);
        var reader = new AGSDataReader(geol);
        var written = new List<string>();
        for (int i = 0; i < reader.RowCount; i++)
        {
            // Skipping the finding's RowIndexInGroup keeps the short row out, so only Clay is
            // read.
            if (i == finding.RowIndexInGroup) continue;
            reader.ReadLine(i);
            written.Add(reader.ValueAsString("GEOL_DESC"));
        }
        Assert.Equal(new[] { "Clay" }, written);

        // A short first row does not decide the group's geometry.
        var shortFirst = new AGSTextScanner(Write("short-first.ags", Loca + "\"DATA\",\"BH1\",\"1.00\",\"2.00\",\"3.00\"\r\n\r\n" + Geol +
            "\"DATA\",\"BH1\",\"0.00\"\r\n" +
            "\"DATA\",\"BH1\",\"1.00\",\"2.00\",\"Sand\"\r\n"));
        // Here the first GEOL row has only three fields; the full second row must still set the
        // depth columns.
        shortFirst.ReadGroups();
        // geol comes from the first file, whose first GEOL row is complete, so it serves as the
        // reference.
        Assert.Equal(("GEOL_TOP", "GEOL_BASE"), geol.DepthColumnsWithData());
        Assert.Equal(geol.DepthColumnsWithData(), shortFirst.GroupRows("GEOL").DepthColumnsWithData());
    }

    [Theory]
    [InlineData(new[] { "LOCA_ID", "SAMP_TOP", "SAMP_BASE", "SAMP_REM" }, new[] { "SAMP_TOP", "SAMP_BASE" })]
    [InlineData(new[] { "SAMP_TOP", "SPEC_DPTH" }, new[] { "SPEC_DPTH" })]
    [InlineData(new[] { "LBSG_TOP", "DEPTH" }, new[] { "DEPTH" })]
    public void Depth_columns_are_classified_by_their_ending(string[] fields, string[] expected)
    {
        // Each field is paired with true, marking it as holding data. The cases show three things:
        // a TOP and BASE pair kept together, ID and remark columns dropped, and a single depth
        // column such as SPEC_DPTH or DEPTH chosen over a lone _TOP.
        var classified = DepthColumnClassifier.Classify(fields.Select(f => (f, true)).ToList());

        Assert.Equal(expected, classified);
    }

    [Fact]
    public async Task AdjustZRewritesLocaZFromTheSurfaceAndCopiesItsCompanionTable()
    {
        var input = Path.Combine(_dir, "in.gdb");
        var output = Path.Combine(_dir, "out.gdb");
        var sr = SpatialReferences.WGS84;
        using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(input))))
        {
            var builder = new SchemaBuilder(gdb);
            // BH_LOCA holds Z-enabled points. BH_PROJ, a plain table with the same BH_ stem, is
            // the companion table the service is expected to copy.
            builder.Create(new FeatureClassDescription("BH_LOCA", new[] { FieldDescription.CreateStringField("LOCA_ID", 20) },
                new ShapeDescription(GeometryType.Point, sr) { HasZ = true }));
            builder.Create(new TableDescription("BH_PROJ", new[] { FieldDescription.CreateStringField("PROJ_NAME", 50) }));
            // Another cluster whose stem starts with this one's: it stays out of the copy.
            builder.Create(new FeatureClassDescription("BH2_LOCA", new[] { FieldDescription.CreateStringField("LOCA_ID", 20) },
                new ShapeDescription(GeometryType.Point, sr) { HasZ = true }));
            Assert.True(builder.Build());
            using var loca = gdb.OpenDataset<FeatureClass>("BH_LOCA");
            // BH1 in the right column, BH3 in the top row, BH2 east of the raster.
            foreach (var (id, x, y) in new[] { ("BH1", 38.0, 22.0), ("BH2", 500.0, 20.0), ("BH3", 12.0, 39.0) })
            {
                using var buffer = loca.CreateRowBuffer();
                buffer["LOCA_ID"] = id;
                buffer["SHAPE"] = MapPointBuilderEx.CreateMapPoint(x, y, 7, sr);
                loca.CreateRow(buffer).Dispose();
            }
            using var proj = gdb.OpenDataset<Table>("BH_PROJ");
            using var row = proj.CreateRowBuffer();
            row["PROJ_NAME"] = "Site";
            proj.CreateRow(row).Dispose();
        }
        var raster = Path.Combine(_dir, "dem.tif");
        // This writes 4 x 4 cells of 10 units with the top left corner at (0, 40). The raster
        // covers x and y from 0 to 40, and the cell in column c and row r holds 100 + 2c - r.
        WriteGeoTiff(raster, 4, 4, 10, 0, 40, 100f);

        var service = new AdjustZService(new FeatureClassEditor(), new GeoprocessingCopyWorker());
        // The service runs inside QueuedTask.Run. The request names the feature class by its path
        // inside the input geodatabase.
        var result = await QueuedTask.Run(() => service.RunAsync(
            new AdjustZRequest(input + "/BH_LOCA", raster, output), null, CancellationToken.None));

        // There are three LOCA points; one of them, BH2 at x 500, lies beyond the raster's 40-unit
        // extent.
        Assert.Equal((3, 1), (result.LocaCountTotal, result.LocaCountOutsideRaster));
        Assert.Contains(result.Warnings, w => w.LocaId == "BH2" && w.Message.Contains("outside raster"));
        using var outGdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(output)));
        using var outLoca = outGdb.OpenDataset<FeatureClass>("BH_LOCA");
        var z = new Dictionary<string, double>();
        using (var cursor = outLoca.Search())
            while (cursor.MoveNext())
                z[(string)cursor.Current["LOCA_ID"]] = ((MapPoint)((Feature)cursor.Current).GetShape()).Z;
        // BH1 at (38, 22) falls in column 3 and row floor((40 - 22) / 10) = 1, giving 100 + 6 - 1
        // = 105. BH3 at (12, 39) is in column 1 and row 0, giving 100 + 2 = 102.
        Assert.Equal(105.0, z["BH1"], 6);
        Assert.Equal(102.0, z["BH3"], 6);
        // BH2 had Z 7 in the input; being outside the raster, it ends with 0.
        Assert.Equal(0.0, z["BH2"]);
        using var outProj = outGdb.OpenDataset<Table>("BH_PROJ");
        // The companion BH_PROJ is copied with its one row. BH2_LOCA is not copied, although its
        // name also starts with BH.
        Assert.Equal(1, outProj.GetCount());
        Assert.DoesNotContain(outGdb.GetDefinitions<FeatureClassDefinition>(), d => d.GetName() == "BH2_LOCA");
    }

    /// <summary>
    /// A one-band float GeoTIFF sloped along both axes, with its top left corner at (xmin, ymax): the
    /// cell in column c and row r (from the top) holds value + 2c - r.
    /// </summary>
    private static void WriteGeoTiff(string path, int width, int height, double cell, double xmin, double ymax, float value)
    {
        // Cells are in row-major order: i % width is the column and i / width the row from the
        // top. Each value is a 4-byte float, so the 16 cells take 64 bytes.
        var data = Enumerable.Range(0, width * height).Select(i => value + 2 * (i % width) - i / width).SelectMany(BitConverter.GetBytes).ToArray();
        // ModelPixelScale (tag 33550): cell width, cell height and 0 for Z, as three doubles.
        var scale = new[] { cell, cell, 0 }.SelectMany(BitConverter.GetBytes).ToArray();
        // ModelTiepoint (tag 33922) ties raster point (0, 0, 0), the top left corner, to (xmin,
        // ymax, 0).
        var tie = new[] { 0, 0, 0, xmin, ymax, 0 }.SelectMany(BitConverter.GetBytes).ToArray();
        // TIFF directory entries: size, 32-bit samples, no compression, one sample per pixel with
        // SampleFormat 3 (float), and one strip holding all rows. Types 3, 4 and 12 are SHORT,
        // LONG and DOUBLE. The strip offset and the two GeoTIFF tags get their real offsets when
        // written.
        var tags = new (ushort Tag, ushort Type, uint Count, uint Value)[]
        {
            (256, 4, 1, (uint)width), (257, 4, 1, (uint)height), (258, 3, 1, 32), (259, 3, 1, 1), (262, 3, 1, 1),
            (273, 4, 1, 0), (277, 3, 1, 1), (278, 4, 1, (uint)height), (279, 4, 1, (uint)data.Length), (339, 3, 1, 3),
            (33550, 12, 3, 0), (33922, 12, 6, 0),
        };
        // This is where data after the directory starts. It adds the 8-byte header, the 2-byte
        // entry count, 12 bytes per entry and the 4-byte next-directory offset, giving 158 for
        // these 12 entries.
        uint extra = (uint)(8 + 2 + tags.Length * 12 + 4);
        using var w = new BinaryWriter(File.Create(path));
        // "II" declares little-endian, which BinaryWriter always writes. 42 is the TIFF marker,
        // and 8 is the offset of the only directory, right after this header.
        w.Write("II"u8.ToArray()); w.Write((ushort)42); w.Write(8u); w.Write((ushort)tags.Length);
        foreach (var (tag, type, count, v) in tags)
        {
            w.Write(tag); w.Write(type); w.Write(count);
            // Each entry's value field is four bytes. A SHORT written as a uint lands in the first
            // two bytes under little-endian, where TIFF reads it. Data that do not fit get
            // offsets: scale at 158, the tie point at 182 and the pixels at 230.
            w.Write(tag switch { 273 => extra + (uint)scale.Length + (uint)tie.Length, 33550 => extra, 33922 => extra + (uint)scale.Length, _ => v });
        }
        // A zero next-directory offset ends the directory chain.
        w.Write(0u); w.Write(scale); w.Write(tie); w.Write(data);
    }
}
