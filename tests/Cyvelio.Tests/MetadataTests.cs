/*
 * Tests re-pointing of seismic volume URLs held in a geodatabase text field, the JSON round trip
 * of dataset metadata of several kinds, and, inside the loaded add-in, the metadata scan of a
 * map's layers, the settings pages and the help-address check. The plain tests build a throwaway
 * file geodatabase in the temp folder with helpers that create a feature class of 512-character
 * text fields and add rows. The add-in tests reuse those helpers for a geodatabase beside the
 * project they open. URL changes are planned from rows read by ReadUrlRows, written by
 * ApplyUpdates, then checked by reading the class again. Tests that open a project close it in a
 * finally block.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Autofac;
using Cyvelio.Metadata;
using Cyvelio.Toolbar;
using FieldDescription = ArcGIS.Core.Data.DDL.FieldDescription;

namespace Cyvelio.Tests;

/// <summary>Dataset metadata, settings pages, help and seismic URL re-pointing.</summary>
public class MetadataTests
{
    [Fact]
    public void SeismicUrlsAreRepointedToAFolderThenByTextInTheGeodatabase()
    {
        // The four rows are two URLs ending in a file name (one with an escaped space), a value of
        // one space and a folder path ending in a slash. The plan therefore counts 4 scanned, 2
        // updated, 1 blank and 1 without a file name.
        var (gdb, fc) = SeismicFeatureClass("s3://bucket/old/a.vds", "https://host/old/b%20c.vds", " ", "s3://bucket/old/");

        var rows = SeismicUrlUpdater.ReadUrlRows(fc);
        var plan = SeismicUrlUpdater.PlanRows(rows, SeismicUrlUpdateMode.TargetFolder, "s3://bucket/new/");
        Assert.Equal((4, 2, 1, 1), (plan.ScannedCount, plan.UpdatedCount, plan.SkippedBlankCount, plan.SkippedInvalidFilenameCount));
        SeismicUrlUpdater.ApplyUpdates(gdb, fc, plan.Updates);
        // Skipped rows keep their values untouched, the single space included.
        Assert.Equal(new[] { "s3://bucket/new/a.vds", "s3://bucket/new/b%20c.vds", " ", "s3://bucket/old/" },
            SeismicUrlUpdater.ReadUrlRows(fc).Select(r => r.Url));

        // Only the two re-pointed rows go into text mode, because a row that lacks the text
        // cancels the whole plan, as the next test shows.
        var text = SeismicUrlUpdater.PlanRows(SeismicUrlUpdater.ReadUrlRows(fc).Take(2), SeismicUrlUpdateMode.ReplaceText, "/new/", "/archive/");
        SeismicUrlUpdater.ApplyUpdates(gdb, fc, text.Updates);
        Assert.Equal(new[] { "s3://bucket/archive/a.vds", "s3://bucket/archive/b%20c.vds" },
            SeismicUrlUpdater.ReadUrlRows(fc).Take(2).Select(r => r.Url));
    }

    [Fact]
    public void TextPlanIsCancelledWhenAPathDoesNotHoldTheText()
    {
        // Row 1 holds "/old/". Row 2 is null and counts as blank. Row 3 lacks the text.
        var rows = new[] { new SeismicUrlRow(1, "/data/old/a.segy"), new SeismicUrlRow(2, null), new SeismicUrlRow(3, "/other/b.segy") };

        var plan = SeismicUrlUpdater.PlanTextReplacement(rows, "/old/", "/new/");

        Assert.True(plan.Cancelled);
        Assert.Empty(plan.Updates);
        // The reason names the blocking row by its ObjectID.
        Assert.Contains("ObjectID 3", plan.CancellationReason);
        Assert.Equal(1, plan.SkippedBlankCount);
        // Without the unmatched row every path holds the text; the blank row is skipped, not blocking.
        Assert.Equal("/data/new/a.segy", Assert.Single(SeismicUrlUpdater.PlanTextReplacement(rows.Take(2), "/old/", "/new/").Updates).NewUrl);
    }

    [Fact]
    public void FolderPlanKeepsTheFileNameAndSkipsPathsWithoutOne()
    {
        // Only the Windows path yields an update, with its file name taken after the last
        // backslash; the other two rows are both counted as having no valid file name.
        var rows = new[] { new SeismicUrlRow(1, @"C:\surveys\line%231.sgy"), new SeismicUrlRow(2, "https://host/vol/"), new SeismicUrlRow(3, "https://host/a%2Fb") };

        var plan = SeismicUrlUpdater.PlanFolderReplacement(rows, "https://cdn/new");

        // The target has no trailing slash, yet the result has one between folder and file name.
        Assert.Equal("https://cdn/new/line%231.sgy", Assert.Single(plan.Updates).NewUrl);
        Assert.Equal(2, plan.SkippedInvalidFilenameCount);
    }

    [Fact]
    public void ApplyWritesNothingWhenARequestedRowIsMissing()
    {
        // One row, which takes ObjectID 1.
        var (gdb, fc) = SeismicFeatureClass("s3://b/a.vds");

        // ObjectID 9 matches no row, so the call throws and the valid update to row 1 is not kept
        // either.
        var e = Assert.Throws<InvalidOperationException>(() => SeismicUrlUpdater.ApplyUpdates(gdb, fc,
            new[] { new SeismicUrlUpdate(1, "s3://b/a.vds", "s3://c/a.vds"), new SeismicUrlUpdate(9, "x", "y") }));

        Assert.Contains("9", e.Message);
        // Row 1 still holds its first URL after the failed batch.
        Assert.Equal("s3://b/a.vds", SeismicUrlUpdater.ReadUrlRows(fc)[0].Url);
    }

    [Fact]
    public void MetadataOfEveryKindReadsBackAsItsOwnType()
    {
        // The resolver modifier is what lets values typed as the base DatasetMetadata be written
        // and read back as their own derived types.
        var options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { JsonMetadataExtensions.PolymorphicTypeResolver } },
        };
        // Feature classes are keyed "geodatabase|class", and a raster is keyed by its file name.
        var stored = new Dictionary<string, DatasetMetadata>
        {
            ["Survey.gdb|Lines"] = new SeismicMetadata { Unit = ZUnit.ms },
            ["dem.tif"] = new RasterMetadata { Unit = ZUnit.ft },
            ["Survey.gdb|Wells"] = new GenericFeatureClassMetadata { HasZ = true, ZUnit = ZUnit.m },
            ["tiles"] = new GenericMetadata { CustomFields = new() { ["datum"] = 12.5 } },
        };

        var json = JsonSerializer.Serialize(stored, options);
        var back = JsonSerializer.Deserialize<Dictionary<string, DatasetMetadata>>(json, options)!;

        Assert.Equal(ZUnit.ms, Assert.IsType<SeismicMetadata>(back["Survey.gdb|Lines"]).Unit);
        // A raster whose unit is ft displays domain "Depth" and unit "ft", so both display values
        // follow from the stored unit.
        Assert.Equal(("Depth", "ft"), (back["dem.tif"].DomainDisplay, back["dem.tif"].UnitDisplay));
        Assert.True(Assert.IsType<GenericFeatureClassMetadata>(back["Survey.gdb|Wells"]).HasZ);
        // A custom number survives the round trip and is read back through GetDouble.
        Assert.Equal(12.5, Assert.IsType<GenericMetadata>(back["tiles"]).CustomFields.GetDouble("datum"));
    }

    /// <summary>
    /// Makes a new GUID-named geodatabase in the temp folder, holding the polygon class
    /// "SeismicVolumes" with one text field "URL". It adds one row per URL in the order given, so
    /// the first URL is row 1.
    /// </summary>
    private static (Geodatabase, FeatureClass) SeismicFeatureClass(params string[] urls)
    {
        var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(Path.Combine(Path.GetTempPath(), $"meta-{Guid.NewGuid():N}.gdb"))));
        var fc = CreateFeatureClass(gdb, "SeismicVolumes", GeometryType.Polygon, false, "URL");
        foreach (var url in urls)
            AddRow(fc, ("URL", url));
        return (gdb, fc);
    }

    /// <summary>
    /// The class uses spatial reference 4326, gives every text field a length of 512, and is opened
    /// by name only after the schema build succeeds.
    /// </summary>
    internal static FeatureClass CreateFeatureClass(Geodatabase gdb, string name, GeometryType shape, bool hasZ, params string[] textFields)
    {
        var builder = new SchemaBuilder(gdb);
        builder.Create(new FeatureClassDescription(name, textFields.Select(f => FieldDescription.CreateStringField(f, 512)),
            new ShapeDescription(shape, SpatialReferenceBuilder.CreateSpatialReference(4326)) { HasZ = hasZ }));
        // Build reports failure through its return value, so asserting here stops the test at the
        // schema step instead of at OpenDataset.
        Assert.True(builder.Build());
        return gdb.OpenDataset<FeatureClass>(name);
    }

    /// <summary>
    /// Fills each named field of a new row buffer, then stores the row; the buffer is disposed
    /// after CreateRow.
    /// </summary>
    internal static void AddRow(FeatureClass fc, params (string Field, string Value)[] values)
    {
        using var buffer = fc.CreateRowBuffer();
        foreach (var (field, value) in values)
            buffer[field] = value;
        fc.CreateRow(buffer);
    }
}

// The jobs that run inside the loaded add-in: dataset metadata in a project's map, the settings
// pages and help.
[Collection("Licence server")]
public class MetadataAddInTests
{
    /// <summary>
    /// Resolved from the module container on every access rather than cached, so each use sees the
    /// service the container holds at that moment, including after a project is reopened.
    /// </summary>
    private static IMetadataService Service => GroundModelModule.Container.Resolve<IMetadataService>();

    /// <summary>A project with a geodatabase beside it holding a 3D well feature class and a seismic line feature class.</summary>
    private static async Task<(string Project, string Gdb)> OpenSurveyProjectAsync()
    {
        // Every call uses its own GUID-named folder holding both Survey.gdb and Survey.aprx, so
        // the dataset keys always begin with "Survey.gdb|".
        var folder = Path.Combine(Path.GetTempPath(), $"meta-{Guid.NewGuid():N}");
        var gdbPath = Path.Combine(folder, "Survey.gdb");
        var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        MetadataTests.CreateFeatureClass(gdb, "Wells", GeometryType.Point, true);
        // "Lines" gets the seismic text fields plus one row saying Time and ms. "Wells" has Z and
        // no text fields.
        var lines = MetadataTests.CreateFeatureClass(gdb, "Lines", GeometryType.Polyline, false,
            "SchemaVersion", "SEGYFile", "URL", "SeismicZDomain", "SeismicZUnit");
        MetadataTests.AddRow(lines, ("SeismicZDomain", "Time"), ("SeismicZUnit", "ms"));
        var project = Path.Combine(folder, "Survey.aprx");
        await AddInHost.OpenProjectAsync(project);
        return (project, gdbPath);
    }

    [Fact]
    public async Task ScannedDatasetKeepsTheVerticalUnitSetOnItWithTheProject()
    {
        var (project, gdb) = await OpenSurveyProjectAsync();
        try
        {
            var map = AddInHost.AddMap("Map");
            AddInHost.AddLayer(map, Path.Combine(gdb, "Wells"));
            AddInHost.AddLayer(map, Path.Combine(gdb, "Lines"));
            AddInHost.OpenMapView(map);

            // Two layers over two datasets seed two records: Lines as seismic with unit ms, and
            // Wells as a generic feature class with Z.
            Assert.Equal(2, await MetadataTocScanner.ScanActiveMapAsync());
            var wells = new DatasetKey("Survey.gdb|Wells");
            Assert.Equal(ZUnit.ms, Assert.IsType<SeismicMetadata>(Service.Get(new DatasetKey("Survey.gdb|Lines"))).Unit);
            var metadata = Assert.IsType<GenericFeatureClassMetadata>(Service.Get(wells));
            Assert.True(metadata.HasZ);

            // What the viewer's OK does with an edited unit.
            metadata.ZUnit = ZUnit.ft;
            // Set stores the edited record and Save writes the store into the project, which marks
            // the project dirty. The module settings returned next are handed to the reopen.
            Service.Set(wells, metadata);
            Service.Save();
            Assert.True(Project.Current.IsDirty);
            var saved = await AddInHost.WriteModuleSettingsAsync();
            AddInHost.CloseProject();
            // Reopening with the saved settings reloads the record, which now shows unit ft and
            // therefore domain "Depth".
            await AddInHost.OpenProjectAsync(project, saved);

            var reread = Assert.IsType<GenericFeatureClassMetadata>(Service.Get(wells));
            Assert.Equal((ZUnit.ft, "Depth"), (reread.ZUnit, reread.DomainDisplay));
        }
        finally
        {
            AddInHost.CloseProject();
        }
    }

    [Fact]
    public async Task EveryLayerOfADatasetAndEachFormOfItsUriFindTheDatasetKey()
    {
        var (_, gdb) = await OpenSurveyProjectAsync();
        try
        {
            var map = AddInHost.AddMap("Map");
            var first = AddInHost.AddLayer(map, Path.Combine(gdb, "Wells"));
            var second = AddInHost.AddLayer(map, Path.Combine(gdb, "Wells"));
            AddInHost.OpenMapView(map);

            // The second layer draws the same dataset, so it seeds no record of its own.
            Assert.Equal(1, await MetadataTocScanner.ScanActiveMapAsync());
            var wells = new DatasetKey("Survey.gdb|Wells");
            // The second layer's URI resolves to the same dataset key.
            Assert.Equal(wells, Service.ResolveToCanonical(new DatasetKey(second.URI)));
            // A pane reports the layer as http://pro/featurelayer/?map=<map>&layer=<layer>.
            var mapId = map.URI["CIMPATH=".Length..map.URI.LastIndexOf('/')];
            // The map id is the text of the map URI between "CIMPATH=" and its last slash. The
            // layer id is the layer URI's file name without extension. Together they rebuild a
            // pane's layer URL.
            var layerId = Path.GetFileNameWithoutExtension(first.URI);
            Assert.Equal(wells, await MetadataTocScanner.ResolveKeyAsync($"http://pro/featurelayer/?map={mapId}&layer={layerId}", Service));
            // A layer no map holds keeps its own URI as key.
            Assert.Equal(new DatasetKey("CIMPATH=gone/layer.xml"), await MetadataTocScanner.ResolveKeyAsync("CIMPATH=gone/layer.xml", Service));
        }
        finally
        {
            AddInHost.CloseProject();
        }
    }

    [Fact]
    public async Task EachSettingsPageKeepsTheSettingChangedOnIt()
    {
        await OpenSurveyProjectAsync();
        try
        {
            // Saving the scene starts out true. Clearing it marks the page modified, and
            // committing writes it to the module's project settings, which a newly opened page
            // reads back.
            var project = Assert.IsType<ProjectSettingsViewModel>(await AddInHost.OpenPageAsync("Cyvelio_ProjectSettingsPage"));
            Assert.True(project.SaveScene);
            project.SaveScene = false;
            Assert.True(project.IsModified);
            await AddInHost.CommitPageAsync(project);
            Assert.False(GroundModelModule.Current.projectSettingsData.SaveScene);
            Assert.False(Assert.IsType<ProjectSettingsViewModel>(await AddInHost.OpenPageAsync("Cyvelio_ProjectSettingsPage")).SaveScene);

            var options = Assert.IsType<ApplicationSettingsViewModel>(await AddInHost.OpenPageAsync("Cyvelio_ApplicationSettingsPage"));
            options.WebBrowserIndexFile = "file:///srv/viewer/index.html";
            await AddInHost.CommitPageAsync(options);
            Assert.Equal("file:///srv/viewer/index.html", ApplicationSettingsViewModel.GetViewerURLFromSettings());

            // Reset stores no URL of its own: the default is computed again.
            options = Assert.IsType<ApplicationSettingsViewModel>(await AddInHost.OpenPageAsync("Cyvelio_ApplicationSettingsPage"));
            Assert.Equal("file:///srv/viewer/index.html", options.WebBrowserIndexFile);
            // The reset command leaves an empty stored URL, so the URL read from settings falls
            // back to the computed default.
            options.ExecutedResetBrowserUrlCmd();
            await AddInHost.CommitPageAsync(options);
            Assert.Equal("", Cyvelio.Properties.Settings.Default.WebBrowserIndexFile);
            Assert.Equal(ApplicationSettingsViewModel.CalculateDefaultViewerURL(), ApplicationSettingsViewModel.GetViewerURLFromSettings());
        }
        finally
        {
            // Puts default project settings back on the module so later tests do not start with
            // SaveScene cleared.
            GroundModelModule.Current.projectSettingsData = new ProjectSettingsData_3();
            AddInHost.CloseProject();
        }
    }

    [Fact]
    public async Task HelpChecksTheGuideOfThisVersionAndFallsBackToTheBaseAddress()
    {
        // The HEAD request is seen through HttpClient's diagnostics; it goes to a proxy on this
        // machine where nothing listens, so the check fails at once and nothing leaves this machine.
        var requests = new List<(HttpMethod, Uri?)>();
        // Listens to every diagnostic source; the observer picks out HttpClient's handler events.
        using var subscription = DiagnosticListener.AllListeners.Subscribe(new HttpRequestObserver(requests));
        var proxy = HttpClient.DefaultProxy;
        // DefaultProxy is process-wide, so the previous proxy is restored in the finally block
        // below.
        HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:9");
        string url;
        try
        {
            // The resolver is private and static, so it is found by reflection and invoked with no
            // arguments, and the returned Task<string> is awaited.
            var resolve = typeof(Help).GetMethod("ResolveHelpUrlAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
            url = await (Task<string>)resolve.Invoke(null, null)!;
        }
        finally
        {
            HttpClient.DefaultProxy = proxy;
        }

        // The add-in's version 1.0 is the segment the checked guide address carries.
        Assert.Equal("1.0", FrameworkApplication.GetAddInInfos().Single().Version);
        // The observer adds requests from handler threads, hence the same lock here.
        lock (requests)
            Assert.Contains((HttpMethod.Head, new Uri("https://docs.vendor.example/guide/1.0/")), requests);
        // When the versioned guide cannot be checked, the address falls back to the guide's base
        // without the version segment.
        Assert.Equal("https://docs.vendor.example/guide/", url);
    }

    /// <summary>
    /// As an observer of all listeners it subscribes itself to the one named
    /// "HttpHandlerDiagnosticListener". As an observer of that listener's events it records the
    /// method and URI of each request that starts.
    /// </summary>
    private sealed class HttpRequestObserver : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        private readonly List<(HttpMethod, Uri?)> _requests;

        public HttpRequestObserver(List<(HttpMethod, Uri?)> requests) => _requests = requests;

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            // Event payloads are read by reflection through a "Request" property; events without
            // one, or without an HttpRequestMessage in it, are ignored.
            if (e.Key.EndsWith(".Start") && e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) is HttpRequestMessage request)
                lock (_requests)
                    _requests.Add((request.Method, request.RequestUri));
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }
}
