using System.Text;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core.Geoprocessing;
using Cyvelio.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Las;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Cyvelio.GroundModel.Core.WellRegistration;

namespace Cyvelio.Tests;

/// <summary>
/// CSV and LAS import into the stand-in geodatabase (J24, J25) and well registration (J26). The
/// panes cannot run here (they reach WPF's CommandManager), so each test joins the classes right
/// below them as the panes do. The geodatabase paths are Windows paths, as the program builds them
/// (it splits and joins dataset paths on '\'); the stand-in keeps each one in memory.
/// </summary>
public partial class CsvImportTests
{
    private const string Las =
        "~Version Information\n VERS.   2.0 : CWLS LOG ASCII STANDARD - VERSION 2.0\n WRAP.   NO  : One line per depth step\n" +
        "~Well Information\n STRT.M   100.0 : START DEPTH\n STOP.M   101.0 : STOP DEPTH\n STEP.M   0.5 : STEP\n" +
        " NULL.   -999.25 : NULL VALUE\n WELL.   Well Seven : WELL\n UWI.    W-7 : UNIQUE WELL ID\n" +
        " XCOORD.M  512000.5 : X\n YCOORD.M  6700000.25 : Y\n" +
        "~Curve Information\n DEPT.M  : Depth\n GR.GAPI : Gamma ray\n" +
        "~ASCII\n 100.0  45.5\n 100.5  -999.25\n 101.0  50.25\n";

    private static string NewGdb() => $@"C:\csvimport\{Guid.NewGuid():N}.gdb";

    private static Geodatabase Open(string gdbPath) => new(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));

    /// <summary>Every row of a table, field name to value.</summary>
    private static List<Dictionary<string, object>> Rows(string gdbPath, string table)
    {
        using var gdb = Open(gdbPath);
        using var t = gdb.OpenDataset<Table>(table);
        using var cursor = t.Search();
        var rows = new List<Dictionary<string, object>>();
        while (cursor.MoveNext())
        {
            using var row = cursor.Current;
            rows.Add(row.GetFields().ToDictionary(f => f.Name, f => row[f.Name], StringComparer.OrdinalIgnoreCase));
        }
        return rows;
    }

    /// <summary>A Wells point feature class with WellId/WellName and the given wells.</summary>
    private static string NewWells(string gdbPath, params (string Id, string Name, double X, double Y, double Z)[] wells)
    {
        using var gdb = Open(gdbPath);
        var builder = new SchemaBuilder(gdb);
        builder.Create(new FeatureClassDescription("Wells",
            new[] { FieldDescription.CreateStringField("WellId", 64), FieldDescription.CreateStringField("WellName", 64) },
            new ShapeDescription(GeometryType.Point, SpatialReferenceBuilder.CreateSpatialReference(32631)) { HasZ = true }));
        Assert.True(builder.Build());
        using var fc = gdb.OpenDataset<FeatureClass>("Wells");
        foreach (var w in wells)
        {
            using var rb = fc.CreateRowBuffer();
            rb["WellId"] = w.Id;
            rb["WellName"] = w.Name;
            rb["SHAPE"] = MapPointBuilderEx.CreateMapPoint(w.X, w.Y, w.Z, fc.GetDefinition().GetSpatialReference());
            fc.CreateRow(rb).Dispose();
        }
        return gdbPath + @"\Wells";
    }

    /// <summary>A log feature class with one point per depth at (x, y).</summary>
    private static void NewLog(string gdbPath, string name, double x, double y, params double[] depths)
    {
        using var gdb = Open(gdbPath);
        var builder = new SchemaBuilder(gdb);
        builder.Create(new FeatureClassDescription(name, new[] { new FieldDescription("DEPT", FieldType.Double) },
            new ShapeDescription(GeometryType.Point, SpatialReferenceBuilder.CreateSpatialReference(32631)) { HasZ = true }));
        Assert.True(builder.Build());
        using var fc = gdb.OpenDataset<FeatureClass>(name);
        foreach (double d in depths)
        {
            using var rb = fc.CreateRowBuffer();
            rb["DEPT"] = d;
            rb["SHAPE"] = MapPointBuilderEx.CreateMapPoint(x, y, -d, fc.GetDefinition().GetSpatialReference());
            fc.CreateRow(rb).Dispose();
        }
    }

    /// <summary>What the batch prescan reads for one log: its companion entries and its first point.</summary>
    private static FcScanData Prescan(string gdbPath, string fcName)
    {
        CompanionRef companion = CompanionTableLocator.Locate(gdbPath, fcName);
        CompanionReadResult read = companion is null
            ? new CompanionReadResult(Array.Empty<CompanionEntry>(), Array.Empty<string>(), null)
            : CompanionEntryReader.Read(gdbPath, companion);
        using var gdb = Open(gdbPath);
        using var fc = gdb.OpenDataset<FeatureClass>(fcName);
        using var cursor = fc.Search();
        MapPoint first = cursor.MoveNext() ? ((Feature)cursor.Current).GetShape() as MapPoint : null;
        return new FcScanData(fcName, companion, read.Error, read.Entries, read.DuplicateKeys, fc.GetCount(), first?.X, first?.Y, first?.Z);
    }

    [Fact]
    public async Task BatchPrescanClassifiesCreateAttachAndAlreadyRegistered()
    {
        string gdb = NewGdb();
        string wells = NewWells(gdb, ("W-1", "Well one", 10, 20, 5));
        // The linker as registration leaves it: LogA is attached to W-1.
        using (var g = Open(gdb))
        {
            var builder = new SchemaBuilder(g);
            var fields = new WellLogFeatureClassFields();
            builder.Create(new FeatureClassDescription("Wells_Logs", fields.Fields, fields.GetShapeDescription(SpatialReferenceBuilder.CreateSpatialReference(32631))));
            Assert.True(builder.Build());
            using var linker = g.OpenDataset<FeatureClass>("Wells_Logs");
            using var rb = linker.CreateRowBuffer();
            rb["WellId"] = "W-1";
            rb["LogName"] = "LogA";
            linker.CreateRow(rb).Dispose();
        }

        NewLog(gdb, "LogA", 10, 20, 100, 101);
        NewLog(gdb, "LogB", 11, 21, 200);
        NewLog(gdb, "LogC", 30, 40, 300);
        NewLog(gdb, "LogD", 50, 60, 400);
        // LAS logs carry their ~Well section, CSV logs their preamble.
        var sections = new LasSectionsTableWriter();
        Assert.True((await sections.WriteAsync(new[] { new LasMetadataEntry("Well", "UWI", "", "W-1", "UNIQUE WELL ID") }, gdb, "LogA")).Success);
        Assert.True((await sections.WriteAsync(new[]
        {
            new LasMetadataEntry("Well", "UWI", "", "W-1", "UNIQUE WELL ID"),
            new LasMetadataEntry("Well", "WELL", "", "Well one", "WELL"),
        }, gdb, "LogB")).Success);
        Assert.True((await new PreambleTableWriter().WriteAsync(new[] { new PreambleEntry("WellId", "W-9"), new PreambleEntry("WellName", "Nine") }, gdb, "LogC", CancellationToken.None)).Success);

        WellsState state = WellsStateReader.Read(wells);
        var rows = BatchRegistrationClassifier.Classify(
            new[] { "LogA", "LogB", "LogC", "LogD" }.Select(n => Prescan(gdb, n)).ToList(),
            las: new WellIdentityMapping("UWI", "WELL"),
            csv: new WellIdentityMapping("WellId", "WellName"),
            state);

        Assert.Equal(new[] { PrescanOutcome.AlreadyRegistered, PrescanOutcome.WillAttach, PrescanOutcome.WillCreateWell, PrescanOutcome.Error },
            rows.Select(r => r.Outcome));
        Assert.Equal("LogB_sections", rows[1].TableName);
        Assert.Equal(("W-1", "Well one"), (rows[1].WellId, rows[1].WellName));
        Assert.Equal(("W-9", "Nine", 30d, 40d, -300d), (rows[2].WellId, rows[2].WellName, rows[2].X.Value, rows[2].Y.Value, rows[2].Z.Value));
        Assert.Contains("No companion", rows[3].Message);
    }

    [Fact]
    public async Task MetadataTableNameClashFailsUntilTheOldTableIsDropped()
    {
        string gdb = NewGdb();
        var writer = new PreambleTableWriter();
        Assert.True((await writer.WriteAsync(new[] { new PreambleEntry("Site", "North") }, gdb, "pits", CancellationToken.None)).Success);

        // A second write for the same parent is reported, not appended.
        ImportResult clash = await writer.WriteAsync(new[] { new PreambleEntry("Site", "South") }, gdb, "pits", CancellationToken.None);
        Assert.False(clash.Success);
        Assert.Contains("pits_Metadata", clash.ErrorMessage);
        Assert.Equal(new[] { "North" }, Rows(gdb, "pits_Metadata").Select(r => r["Value"]));

        // Overwrite: the panes drop the table with the Delete tool, then write again.
        IGPResult dropped = await Geoprocessing.ExecuteToolAsync("management.Delete", new[] { gdb + @"\pits_Metadata" });
        Assert.False(dropped.IsFailed);
        ImportResult again = await writer.WriteAsync(new[] { new PreambleEntry("Site", "South") }, gdb, "pits", CancellationToken.None);
        Assert.True(again.Success);
        Assert.Equal(gdb + @"\pits_Metadata", again.FeatureClassPath);
        Assert.Equal(new[] { "South" }, Rows(gdb, "pits_Metadata").Select(r => r["Value"]));
    }
}
