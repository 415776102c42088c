/*
 * Tests the import path end to end. A file is scanned into a CsvImportFileItem, its anomalies are
 * resolved into a FieldMap, and its geometry comes from its column roles. ArcGisFeatureClassTarget
 * then writes a feature class or table, and a preamble or LAS sections writer adds a companion
 * table named after the written dataset. The registration tests build a Wells point class and a
 * Wells_Logs linker, then drive WellsRegistrar directly or through BatchRegistrationClassifier and
 * BatchRegisterRunner. Each test gets its own GUID-named geodatabase, and every helper opens and
 * disposes its own connection.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core.Geoprocessing;
using Cyvelio.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Las;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Cyvelio.GroundModel.Core.WellRegistration;
using Cyvelio.Metadata;

namespace Cyvelio.Tests;

/// <summary>
/// CSV and LAS import into the stand-in geodatabase and well registration. The
/// panes cannot run here (they reach WPF's CommandManager), so each test joins the classes right
/// below them as the panes do. The geodatabase paths are Windows paths, as the program builds them
/// (it splits and joins dataset paths on '\'); the stand-in keeps each one in memory.
/// </summary>
public class CsvImportTests
{
    /// <summary>
    /// A LAS 2.0 log with depth steps 100.0, 100.5 and 101.0. The middle GR sample equals the NULL
    /// value, so the LAS test expects a null there. XCOORD and YCOORD give the location every point
    /// takes, and UWI gives the well id.
    /// </summary>
    private const string Las =
        "~Version Information\n VERS.   2.0 : CWLS LOG ASCII STANDARD - VERSION 2.0\n WRAP.   NO  : One line per depth step\n" +
        "~Well Information\n STRT.M   100.0 : START DEPTH\n STOP.M   101.0 : STOP DEPTH\n STEP.M   0.5 : STEP\n" +
        " NULL.   -999.25 : NULL VALUE\n WELL.   Well Seven : WELL\n UWI.    W-7 : UNIQUE WELL ID\n" +
        " XCOORD.M  512000.5 : X\n YCOORD.M  6700000.25 : Y\n" +
        "~Curve Information\n DEPT.M  : Depth\n GR.GAPI : Gamma ray\n" +
        "~ASCII\n 100.0  45.5\n 100.5  -999.25\n 101.0  50.25\n";

    /// <summary>
    /// The GUID in "N" format (32 hex digits, no hyphens) makes each path unique, so no two tests
    /// share a geodatabase.
    /// </summary>
    private static string NewGdb() => $@"C:\csvimport\{Guid.NewGuid():N}.gdb";

    /// <summary>
    /// Each call opens a fresh connection, which the caller must dispose.
    /// </summary>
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
            // The dictionary ignores case, so lookups such as "WellId" or "SHAPE" match however
            // the field name is stored. Values are read while the row is still current, before the
            // using disposes it at the end of the iteration.
            rows.Add(row.GetFields().ToDictionary(f => f.Name, f => row[f.Name], StringComparer.OrdinalIgnoreCase));
        }
        return rows;
    }

    /// <summary>A Wells point feature class with WellId/WellName and the given wells.</summary>
    private static string NewWells(string gdbPath, params (string Id, string Name, double X, double Y, double Z)[] wells)
    {
        using var gdb = Open(gdbPath);
        var builder = new SchemaBuilder(gdb);
        // Z-enabled points in WKID 32631, with two 64-character string fields for the id and name
        // that registration looks up.
        builder.Create(new FeatureClassDescription("Wells",
            new[] { FieldDescription.CreateStringField("WellId", 64), FieldDescription.CreateStringField("WellName", 64) },
            new ShapeDescription(GeometryType.Point, SpatialReferenceBuilder.CreateSpatialReference(32631)) { HasZ = true }));
        // Build reports failure by returning false. Asserting here stops the test before any
        // insert into a class that was never created.
        Assert.True(builder.Build());
        using var fc = gdb.OpenDataset<FeatureClass>("Wells");
        foreach (var w in wells)
        {
            using var rb = fc.CreateRowBuffer();
            rb["WellId"] = w.Id;
            rb["WellName"] = w.Name;
            // The point takes the class's own spatial reference, so it matches the feature class
            // definition.
            rb["SHAPE"] = MapPointBuilderEx.CreateMapPoint(w.X, w.Y, w.Z, fc.GetDefinition().GetSpatialReference());
            // Only the insert matters here, so the returned row is disposed at once.
            fc.CreateRow(rb).Dispose();
        }
        // Returns the catalog path gdb\Wells, the form that WellsStateReader, WellsRegistrar and
        // the batch runner are given.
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
            // Z is the negated depth, so depth 300 becomes Z -300. The batch test expects exactly
            // that Z for the well it creates from LogC.
            rb["SHAPE"] = MapPointBuilderEx.CreateMapPoint(x, y, -d, fc.GetDefinition().GetSpatialReference());
            fc.CreateRow(rb).Dispose();
        }
    }

    /// <summary>What the batch prescan reads for one log: its companion entries and its first point.</summary>
    private static FcScanData Prescan(string gdbPath, string fcName)
    {
        // A null reference means the log has no companion table. An empty result with no error is
        // substituted, so the scan data still carries the count and the first point.
        CompanionRef companion = CompanionTableLocator.Locate(gdbPath, fcName);
        CompanionReadResult read = companion is null
            ? new CompanionReadResult(Array.Empty<CompanionEntry>(), Array.Empty<string>(), null)
            : CompanionEntryReader.Read(gdbPath, companion);
        using var gdb = Open(gdbPath);
        using var fc = gdb.OpenDataset<FeatureClass>(fcName);
        using var cursor = fc.Search();
        // Only the first feature is read. If the class is empty or its shape is not a MapPoint, X,
        // Y and Z stay null.
        MapPoint first = cursor.MoveNext() ? ((Feature)cursor.Current).GetShape() as MapPoint : null;
        return new FcScanData(fcName, companion, read.Error, read.Entries, read.DuplicateKeys, fc.GetCount(), first?.X, first?.Y, first?.Z);
    }

    [Fact]
    public async Task BatchPrescanClassifiesLogsAndTheBatchRegistersAllButErrors()
    {
        string gdb = NewGdb();
        string wells = NewWells(gdb, ("W-1", "Well one", 10, 20, 5));
        // The linker as registration leaves it: LogA is attached to W-1.
        using (var g = Open(gdb))
        {
            var builder = new SchemaBuilder(g);
            var fields = new WellLogFeatureClassFields();
            // WellLogFeatureClassFields supplies the linker's fields and shape, so this table has
            // the schema that registration writes into.
            builder.Create(new FeatureClassDescription("Wells_Logs", fields.Fields, fields.GetShapeDescription(SpatialReferenceBuilder.CreateSpatialReference(32631))));
            Assert.True(builder.Build());
            using var linker = g.OpenDataset<FeatureClass>("Wells_Logs");
            using var rb = linker.CreateRowBuffer();
            rb["WellId"] = "W-1";
            rb["LogName"] = "LogA";
            // No shape is set on this row. The classifier only needs the WellId/LogName pair to
            // treat LogA as linked.
            linker.CreateRow(rb).Dispose();
        }

        // LogA sits at W-1's location. LogB and LogC get companions below, and LogD is left with
        // no companion table at all.
        NewLog(gdb, "LogA", 10, 20, 100, 101);
        NewLog(gdb, "LogB", 11, 21, 200);
        NewLog(gdb, "LogC", 30, 40, 300);
        NewLog(gdb, "LogD", 50, 60, 400);
        // LAS logs carry their ~Well section, CSV logs their preamble.
        var sections = new LasSectionsTableWriter();
        // LogA's sections carry UWI W-1, the same well its linker row names.
        Assert.True((await sections.WriteAsync(new[] { new LasMetadataEntry("Well", "UWI", "", "W-1", "UNIQUE WELL ID") }, gdb, "LogA")).Success);
        Assert.True((await sections.WriteAsync(new[]
        {
            new LasMetadataEntry("Well", "UWI", "", "W-1", "UNIQUE WELL ID"),
            new LasMetadataEntry("Well", "WELL", "", "Well one", "WELL"),
        }, gdb, "LogB")).Success);
        // The CSV preamble uses WellId/WellName keys, matching the csv mapping given to the
        // classifier. W-9 is not in Wells.
        Assert.True((await new PreambleTableWriter().WriteAsync(new[] { new PreambleEntry("WellId", "W-9"), new PreambleEntry("WellName", "Nine") }, gdb, "LogC", CancellationToken.None)).Success);

        // The wells state is read once, before any registration, and the classifier decides every
        // row from it.
        WellsState state = WellsStateReader.Read(wells);
        // LAS logs are identified by the UWI and WELL mnemonics, CSV logs by the WellId and
        // WellName preamble keys.
        var rows = BatchRegistrationClassifier.Classify(
            new[] { "LogA", "LogB", "LogC", "LogD" }.Select(n => Prescan(gdb, n)).ToList(),
            las: new WellIdentityMapping("UWI", "WELL"),
            csv: new WellIdentityMapping("WellId", "WellName"),
            state);

        // LogA is already in the linker, so AlreadyRegistered. LogB's W-1 exists but is not
        // linked, so WillAttach. LogC's W-9 is absent, so WillCreateWell. LogD has no companion,
        // so Error.
        Assert.Equal(new[] { PrescanOutcome.AlreadyRegistered, PrescanOutcome.WillAttach, PrescanOutcome.WillCreateWell, PrescanOutcome.Error },
            rows.Select(r => r.Outcome));
        // The row names the companion it read; for LogB that is its sections table.
        Assert.Equal("LogB_sections", rows[1].TableName);
        Assert.Equal(("W-1", "Well one"), (rows[1].WellId, rows[1].WellName));
        // The new well's location is LogC's first point, (30, 40) with Z -300 from depth 300.
        Assert.Equal(("W-9", "Nine", 30d, 40d, -300d), (rows[2].WellId, rows[2].WellName, rows[2].X.Value, rows[2].Y.Value, rows[2].Z.Value));
        Assert.Contains("No companion", rows[3].Message);

        // The batch registers what the prescan classified and skips its error row.
        var results = await new BatchRegisterRunner(new WellsRegistrar().RegisterAsync, null)
            .RunAsync(wells, rows, assignXy: false, progress: null, CancellationToken.None);

        // Only the Error row is skipped. LogA's AlreadyRegistered row still runs and reuses the
        // W-1 header.
        Assert.Equal(new bool[] { false, false, false, true }, results.Select(x => x.Skipped));
        Assert.Equal(new WellHeaderRowAction?[] { WellHeaderRowAction.UsedExisting, WellHeaderRowAction.UsedExisting, WellHeaderRowAction.InsertedNew, null },
            results.Select(x => x.HeaderAction));
        // W-9 is appended after W-1, and no duplicate W-1 is written for LogA or LogB.
        Assert.Equal(new object[] { "W-1", "W-9" }, Rows(gdb, "Wells").Select(w => w["WellId"]));
        var w9 = (MapPoint)Rows(gdb, "Wells").Single(w => (string)w["WellId"] == "W-9")["SHAPE"];
        Assert.Equal((30d, 40d, -300d), (w9.X, w9.Y, w9.Z));
        // Three linker rows and only one for LogA, so running the already-linked log again added
        // no second row.
        Assert.Equal(new object[] { "LogA", "LogB", "LogC" }, Rows(gdb, "Wells_Logs").Select(l => l["LogName"]));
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
        // The refused write left the first table as it was: only "North" is there.
        Assert.Equal(new[] { "North" }, Rows(gdb, "pits_Metadata").Select(r => r["Value"]));

        // Overwrite: the panes drop the table with the Delete tool, then write again.
        IGPResult dropped = await Geoprocessing.ExecuteToolAsync("management.Delete", new[] { gdb + @"\pits_Metadata" });
        Assert.False(dropped.IsFailed);
        ImportResult again = await writer.WriteAsync(new[] { new PreambleEntry("Site", "South") }, gdb, "pits", CancellationToken.None);
        Assert.True(again.Success);
        // The metadata table is named after its parent with "_Metadata" appended, in the same
        // geodatabase.
        Assert.Equal(gdb + @"\pits_Metadata", again.FeatureClassPath);
        Assert.Equal(new[] { "South" }, Rows(gdb, "pits_Metadata").Select(r => r["Value"]));
    }

    /// <summary>The metadata store the module registers, kept in memory.</summary>
    private sealed class Metadata : IMetadataService
    {
        public readonly Dictionary<DatasetKey, DatasetMetadata> Map = new();
        public int Saves;
        public void EnsureMetadata(DatasetKey key, Func<DatasetKey, DatasetMetadata> defaultFactory) => Map[key] = defaultFactory(key);
        public bool HasMetadata(DatasetKey key) => Map.ContainsKey(key);
        public DatasetMetadata Get(DatasetKey key) => Map.GetValueOrDefault(key);
        public void Set(DatasetKey key, DatasetMetadata metadata) => Map[key] = metadata;
        public Dictionary<DatasetKey, DatasetMetadata> GetAll() => Map;
        public void Save() => Saves++;
        public void Load() { }
        public void Clear() => Map.Clear();
        public void RegisterUriAlias(string uri, DatasetKey canonicalKey) { }
        public DatasetKey ResolveToCanonical(DatasetKey key) => key;
    }

    /// <summary>A file added to a pane and scanned, as the pane's scan does it.</summary>
    private static CsvImportFileItem Scanned(string name, string text)
    {
        // The GUID prefix keeps temp files apart while the given name, and so its extension, stays
        // at the end of the path.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + name);
        File.WriteAllText(path, text);
        var file = new CsvImportFileItem(path);
        byte[] bytes = File.ReadAllBytes(path);
        // The with expression copies the default options, setting only the file path and whether
        // the LAS preset applies.
        ScanOptions opts = ScanOptions.Default with { FilePath = path, LasPreset = file.IsLas };
        // IsLas picks the scanner. The result holds the data rows, the metadata block and the LAS
        // entries that later steps read.
        file.ScanResult = file.IsLas ? Scanner.ScanLas(bytes, opts) : Scanner.ScanCsv(bytes, opts);
        // Columns are built before anomalies, following the same order as the pane's scan.
        file.PopulateColumnsFromScan();
        file.PopulateAnomaliesFromScan();
        return file;
    }

    /// <summary>The pane's geometry config for a file: the kind from its column roles.</summary>
    private static GeometryConfig Geometry(CsvImportFileItem f, int wkid = 32631, double elevationOffset = 0)
    {
        // The first column with each role is used. A missing role leaves its index null.
        int? x = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.X)?.Index;
        int? y = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Y)?.Index;
        int? z = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Z)?.Index;
        // ColumnRoleAssignment derives the geometry kind from which indexes are present; with
        // neither X nor Y the file test expects None. The WKID is passed as text.
        return new GeometryConfig(new ColumnRoleAssignment(x, y, z).Kind, x, y, z, f.FlipZSign, wkid.ToString(),
            f.VerticalDomain, f.VerticalUnit, elevationOffset);
    }

    /// <summary>
    /// Merges the scanned anomalies with the item's rules, cell overrides and inserted values into
    /// the FieldMap the target writes with.
    /// </summary>
    private static FieldMap Resolve(CsvImportFileItem f) =>
        AnomalyActionResolver.Resolve(f.Anomalies.Select(a => a.Anomaly).ToList(), f.UseForAllRules, f.CellOverrides, f.InsertedValues);

    /// <summary>
    /// Takes the text after the last backslash, so "C:\csvimport\abc.gdb\pits" gives "pits".
    /// Companion tables are then named after the dataset actually written.
    /// </summary>
    private static string TableName(ImportResult r) => r.FeatureClassPath[(r.FeatureClassPath.LastIndexOf('\\') + 1)..];

    [Fact]
    public async Task CsvWithXyzAndPreambleImportsPointsAndMetadataTable()
    {
        // Three preamble lines come before the header row, and the header names X, Y and Z
        // directly.
        var file = Scanned("pits.csv", "# exported\nSite,North Field\nOperator,Acme\nX,Y,Z,Name\n" +
                                       "500000.5,6500000.25,12.5,A\n500010.5,6500010.25,13,B\n");
        // Coordinate selections are stored as "column:<index>", here columns 0, 1 and 2.
        Assert.Equal(("column:0", "column:1", "column:2"), (file.SelectedXCoordinate, file.SelectedYCoordinate, file.SelectedZCoordinate));
        // A loose match follows the keys' priority: lon in "Longitude (deg)" before the x in "Index".
        var lonLat = Scanned("wells.csv", "Index,Longitude (deg),Latitude (deg)\n1,2.5,51.5\n2,2.6,51.6\n");
        Assert.Equal(("column:1", "column:2"), (lonLat.SelectedXCoordinate, lonLat.SelectedYCoordinate));

        string gdb = NewGdb();
        var metadata = new Metadata();
        var options = new ImportOptions(gdb, "pits", CollisionAction.Append);
        ImportResult data = await new ArcGisFeatureClassTarget(metadata).WriteAsync(file.ScanResult, Resolve(file), Geometry(file), options, null);
        Assert.True(data.Success, data.ErrorMessage);
        // Of the three preamble lines, only the two key/value pairs reach the table, as the
        // two-row assertion below shows; "# exported" does not.
        ImportResult meta = await new PreambleTableWriter().WriteAsync(file.PreambleTablePreview, gdb, TableName(data), CancellationToken.None);
        Assert.True(meta.Success, meta.ErrorMessage);

        using (var g = Open(gdb))
        using (var def = g.GetDefinition<FeatureClassDefinition>("pits"))
        {
            Assert.Equal(GeometryType.Point, def.GetShapeType());
            Assert.True(def.HasZ());
            Assert.Equal(32631, def.GetSpatialReference().Wkid);
            // The X column is also kept as a double attribute, besides feeding the point's X.
            Assert.Equal(FieldType.Double, def.GetFields().Single(f => f.Name == "X").FieldType);
        }
        var rows = Rows(gdb, "pits");
        Assert.Equal(new object[] { "A", "B" }, rows.Select(r => r["Name"]));
        var p = (MapPoint)rows[0]["SHAPE"];
        Assert.Equal((500000.5, 6500000.25, 12.5), (p.X, p.Y, p.Z));
        Assert.Equal(new[] { ("Site", "North Field"), ("Operator", "Acme") },
            Rows(gdb, "pits_Metadata").Select(r => ((string)r["Key"], (string)r["Value"])));
        // Exactly one metadata entry was recorded for the import, and it records that the class
        // has Z.
        Assert.True(((GenericFeatureClassMetadata)metadata.Map.Values.Single()).HasZ);
    }

    [Fact]
    public async Task LasLogImportsAsZFeatureClassWithSectionsTable()
    {
        var file = Scanned("w7.las", Las);
        // The pane scans again when an option changes; the rebuilt columns keep the Z role.
        file.PopulateColumnsFromScan();
        // The depth column, index 0, holds the Z role after the columns are rebuilt.
        Assert.Equal("column:0", file.SelectedZCoordinate);
        Assert.Contains(file.Columns, c => c.Role == ColumnRole.Z);
        var block = file.ScanResult.MetadataBlock;
        // The pane's auto-resolved settings: mnemonics from the ~Well section, Z sign from the depths.
        file.XMnemonic = LasLocationMnemonics.Resolve(block, LasLocationMnemonics.DefaultXCandidates)?.Item1;
        file.YMnemonic = LasLocationMnemonics.Resolve(block, LasLocationMnemonics.DefaultYCandidates)?.Item1;
        file.WellIdMnemonic = WellIdMnemonic.Resolve(block, WellIdMnemonic.DefaultCandidates)?.Item1;
        // Depths are parsed with the invariant culture so "100.5" reads the same under any locale.
        // These positive depths end up as negative Z in the points.
        file.FlipZSign = SignConventionDetector.NeedsFlip(file.ScanResult.DataRows.Select(r => double.Parse(r[0], System.Globalization.CultureInfo.InvariantCulture)));
        // Resolve returns a nullable value. This LAS file supplies XCOORD and YCOORD, so .Value
        // holds 512000.5 and 6700000.25.
        double x = CoordinateResolver.Resolve(file.XMnemonic, file.LasManualXText, block).Value;
        double y = CoordinateResolver.Resolve(file.YMnemonic, file.LasManualYText, block).Value;

        string gdb = NewGdb();
        // The options carry the resolved location, the well id ("W-7" once trimmed) and the null
        // marker ("-999.25") that turns matching samples into nulls.
        var options = new ImportOptions(gdb, "w7", default, x, y, null, block[file.WellIdMnemonic].Trim(), file.LasNullText.Trim());
        ImportResult data = await new ArcGisFeatureClassTarget(new Metadata()).WriteAsync(file.ScanResult, Resolve(file), Geometry(file), options, null);
        Assert.True(data.Success, data.ErrorMessage);
        ImportResult sections = await new LasSectionsTableWriter().WriteAsync(file.ScanResult.LasMetadataEntries, gdb, TableName(data));
        Assert.True(sections.Success, sections.ErrorMessage);

        using (var g = Open(gdb))
        using (var def = g.GetDefinition<FeatureClassDefinition>("w7"))
            Assert.True(def.HasZ());
        var rows = Rows(gdb, "w7");
        Assert.Equal(3, rows.Count);
        var points = rows.Select(r => (MapPoint)r["SHAPE"]).ToList();
        Assert.All(points, pt => Assert.Equal((512000.5, 6700000.25), (pt.X, pt.Y)));
        // Each depth becomes a negative Z: 100.0, 100.5 and 101.0 give -100, -100.5 and -101.
        Assert.Equal(new[] { -100.0, -100.5, -101.0 }, points.Select(pt => pt.Z));
        // The -999.25 sample at 100.5 is stored as null.
        Assert.Equal(new object[] { 45.5, null, 50.25 }, rows.Select(r => r["GR"]));
        Assert.All(rows, r => Assert.Equal("W-7", r["WellId"]));
        var uwi = Rows(gdb, "w7_sections").Single(r => (string)r["Mnemonic"] == "UWI");
        Assert.Equal(("Well", "W-7"), ((string)uwi["Section"], (string)uwi["Value"]));
    }

    [Fact]
    public async Task RegisteringALogReusesTheWellHeaderAndAddsALinkerRow()
    {
        string gdb = NewGdb();
        string wells = NewWells(gdb, ("W-1", "Well one", 10, 20, 5));
        var registrar = new WellsRegistrar();

        // The arguments are wells path, well id, name, x, y, z, log name and file name. W-1
        // already exists, so its header is reused and the passed (99, 99, 0) is ignored in favour
        // of (10, 20, 5).
        var r = await registrar.RegisterAsync(wells, "W-1", "Well one", 99, 99, 0, "LogA", "a.las");
        Assert.True(r.Success, r.ErrorMessage);
        Assert.Equal((WellHeaderRowAction.UsedExisting, LinkerRowAction.Inserted, 10d, 20d, 5d),
            (r.HeaderAction, r.LinkerAction, r.ResolvedX, r.ResolvedY, r.ResolvedZ));
        Assert.Single(Rows(gdb, "Wells"));
        var link = Rows(gdb, "Wells_Logs").Single();
        Assert.Equal(("W-1", "LogA", "a.las"), ((string)link["WellId"], (string)link["LogName"], (string)link["FileName"]));
        // The linker row is placed at the header's location, not at the coordinates passed in.
        Assert.Equal((10d, 20d), (((MapPoint)link["SHAPE"]).X, ((MapPoint)link["SHAPE"]).Y));

        // A log belongs to one well only.
        var other = await registrar.RegisterAsync(wells, "W-2", "Two", 1, 2, 0, "LogA", "a.las");
        Assert.False(other.Success);
        Assert.Contains("already attached to well 'W-1'", other.ErrorMessage);

        // A new well id inserts the header at the log's location.
        var created = await registrar.RegisterAsync(wells, "W-2", "Two", 1, 2, 3, "LogB", "b.las");
        Assert.Equal(WellHeaderRowAction.InsertedNew, created.HeaderAction);
        Assert.Equal(new object[] { "W-1", "W-2" }, Rows(gdb, "Wells").Select(w => w["WellId"]));
        Assert.Equal(2, Rows(gdb, "Wells_Logs").Count);
    }

    [Fact]
    public async Task AnomaliesResolvePerCellPerColumnAndForAllRows()
    {
        // "x" cells are type mismatches in the numeric Depth and Temp columns (suggested: Null).
        var file = Scanned("cells.csv", "Easting,Northing,Depth,Temp\n1,1,4.5,10\n2,2,5.5,11\n3,3,x,12\n4,4,7.5,x\n5,5,x,14\n" +
                                        "6,6,9.5,x\n7,7,10.5,16\n8,8,11.5,17\n9,9,12.5,18\n10,10,13.5,19\n");
        Assert.Equal(4, file.Anomalies.Count);
        // Per cell: line 4's Depth is skipped.
        file.Anomalies.Single(a => a.FileLine == 4).Action = AnomalyAction.SkipRow;
        // Per column: every Temp anomaly (lines 5 and 7) is skipped.
        file.UseForAllRules.Add(new UseForAllRule(UseForAllScope.Column, 3, null, AnomalyAction.SkipRow));
        // The cell override wins over the column rule; the untouched Depth on line 6 stays Null.
        Assert.Equal(new[] { 4, 5, 7 }, Resolve(file).CellOverrides.Where(kv => kv.Value == AnomalyAction.SkipRow).Select(kv => kv.Key).OrderBy(k => k));

        string gdb = NewGdb();
        var target = new ArcGisFeatureClassTarget(new Metadata());
        ImportResult r = await target.WriteAsync(file.ScanResult, Resolve(file), Geometry(file), new ImportOptions(gdb, "cells", CollisionAction.Append), null);
        Assert.Equal((7, 3), (r.RowsInserted, r.RowsSkipped));
        Assert.Equal(new object[] { 4.5, 5.5, null, 10.5 }, Rows(gdb, "cells").Select(x => x["Depth"]).Take(4));
        // The predictor works from the same scan and rules without writing anything. Its counts
        // must match the real import, with no rows lost to bad geometry.
        var predicted = ImportPredictor.Predict(file.ScanResult,
            new ImportPredictionInputs(Geometry(file), null, null, null, file.UseForAllRules, file.CellOverrides, file.InsertedValues, null));
        Assert.Equal((r.RowsInserted, r.RowsSkipped, 0), (predicted.RowsToImport, predicted.RowsSkippedByAction, predicted.RowsSkippedBadGeometry));

        // For all remaining rows: an AllRemaining rule takes every anomaly without a cell override.
        file.UseForAllRules.Insert(0, new UseForAllRule(UseForAllScope.AllRemaining, null, null, AnomalyAction.Null));
        ImportResult all = await target.WriteAsync(file.ScanResult, Resolve(file), Geometry(file), new ImportOptions(gdb, "cells2", CollisionAction.Append), null);
        Assert.Equal((9, 1), (all.RowsInserted, all.RowsSkipped));
        Assert.Equal(new object[] { 10, 11, null, 14, null }, Rows(gdb, "cells2").Select(x => x["Temp"]).Take(5));
    }

    [Fact]
    public void Windows1252FileIsReadInThatEncodingByTheFullAndTheSampledScan()
    {
        // Latin1 encodes è and ô as single bytes that are not valid UTF-8, so reading the text
        // back right shows the scanner chose a single-byte encoding.
        var bytes = System.Text.Encoding.Latin1.GetBytes("X,Y,Site\n1,2,Rivière\n3,4,Côte\n");
        // Both the full scan and one limited to 250 rows must decode the same way.
        foreach (var opts in new[] { ScanOptions.Default, ScanOptions.Default with { MaxScanRows = 250 } })
            Assert.Contains(Scanner.ScanCsv(bytes, opts).DataRows, r => r[2] == "Rivière");
    }

    [Fact]
    public async Task FileWithoutXyImportsAsTable()
    {
        var file = Scanned("notes.csv", "Hole,Comment,Count\nBH1,dry,3\nBH2,wet,4\n");
        // The X/Y guess falls on text columns, which are not coordinates.
        Assert.Equal(("__none__", "__none__"), (file.SelectedXCoordinate, file.SelectedYCoordinate));
        // Without X or Y roles the geometry kind is None, and the target writes a table instead of
        // a feature class.
        GeometryConfig geometry = Geometry(file);
        Assert.Equal(GeometryKind.None, geometry.Kind);

        string gdb = NewGdb();
        ImportResult r = await new ArcGisFeatureClassTarget(new Metadata()).WriteAsync(file.ScanResult, Resolve(file), geometry, new ImportOptions(gdb, "notes", CollisionAction.Append), null);

        Assert.True(r.Success, r.ErrorMessage);
        using (var g = Open(gdb))
            Assert.Equal(DatasetType.Table, g.GetDefinition<TableDefinition>("notes").DatasetType);
        Assert.Equal(new object[] { "dry", "wet" }, Rows(gdb, "notes").Select(x => x["Comment"]));
    }
}
