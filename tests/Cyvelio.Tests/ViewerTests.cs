/*
 * Tests the embedded viewer's side of its page: the bridges that answer the page's queries, the
 * messages the viewer sends, and what it does with the page's table-of-contents messages. Each
 * test gets a new temporary directory holding the project, its geodatabase and any GeoTIFFs, and
 * Dispose closes the panes and the project before deleting that directory. Helpers build the data
 * (Wells, Tiff), a map in an active pane (OpenMap) and a viewer on that pane (OpenViewer), so
 * OpenMap must run before OpenViewer. Bridges are built without their view, and Answer awaits the
 * reply that arrives later through a bridge's callback.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using Microsoft.Extensions.Logging.Abstractions;
using FieldDescription = ArcGIS.Core.Data.DDL.FieldDescription;

namespace Cyvelio.Tests;

/// <summary>
/// The embedded viewer below its WebView2 view: the add-in is loaded into the host
/// stand-in, a project and a map are opened, and the viewer pane opens on the map without its view,
/// so what the pane hands to the page is read from its message event. The add-in is loaded as the
/// module tests load it, so these run in their collection.
/// </summary>
[Collection("Licence server")]
public class ViewerTests : IDisposable
{
    /// <summary>
    /// The one spatial reference used for the feature classes, the map, the rasters and the points;
    /// the JSON in the tests names the same wkid, 32631, so changing it here means changing those
    /// strings too.
    /// </summary>
    private static readonly SpatialReference Utm = SpatialReferenceBuilder.CreateSpatialReference(32631);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own "viewer-" directory; only
    /// the directory is created here, not the geodatabase inside it.
    /// </summary>
    private readonly string _gdb = Path.Combine(Directory.CreateTempSubdirectory("viewer-").FullName, "viewer.gdb");
    /// <summary>
    /// Every event the viewer sends, in the order it was sent; tests read it by index or clear it
    /// before the step they check.
    /// </summary>
    private readonly List<(CyvelioWebAppMessageType Type, Dictionary<string, object> Args)> _messages = new();

    public ViewerTests()
    {
        // Blocks until the project is open, because a constructor cannot await.
        AddInHost.OpenProjectAsync(Path.Combine(Path.GetDirectoryName(_gdb)!, "Viewer.aprx")).Wait();
    }

    public void Dispose()
    {
        // The panes are copied into a list first because closing a pane changes the collection
        // being walked.
        foreach (var pane in FrameworkApplication.Panes.ToList())
            pane.Close();
        AddInHost.CloseProject();
        // Deletes recursively, taking the geodatabase, the project and any GeoTIFFs with it.
        Directory.Delete(Path.GetDirectoryName(_gdb)!, true);
    }

    /// <summary>A point feature class of wells at (x, 100) for x = 10, 20, 30.</summary>
    private FeatureClass Wells(string name = "Wells")
    {
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(_gdb)));
        var schema = new SchemaBuilder(gdb);
        // Holds an ObjectID field, a WellName text field of up to 50 characters and point shapes
        // in Utm.
        schema.Create(new FeatureClassDescription(name,
            new[] { FieldDescription.CreateObjectIDField(), FieldDescription.CreateStringField("WellName", 50) },
            new ShapeDescription(GeometryType.Point, Utm)));
        // Build reports failure by returning false, so the assert stops the test here instead of
        // at a later open.
        Assert.True(schema.Build());
        var fc = gdb.OpenDataset<FeatureClass>(name);
        // Rows are inserted in x order, and the rectangle test expects ObjectIDs 1 and 2 for W10
        // and W20.
        foreach (var x in new[] { 10, 20, 30 })
        {
            using var row = fc.CreateRowBuffer();
            row["WellName"] = $"W{x}";
            // The shape field is looked up from the definition rather than named.
            row[fc.GetDefinition().GetShapeField()] = MapPointBuilderEx.CreateMapPoint(x, 100, Utm);
            fc.CreateRow(row);
        }
        return fc;
    }

    /// <summary>A map with a group layer holding the wells layer, open in the active map pane.</summary>
    private async Task<(Map Map, GroupLayer Group, FeatureLayer Wells)> OpenMap()
    {
        // The feature class must exist before the layer below is created from its path.
        Wells();
        var map = MapFactory.Instance.CreateMap("Viewer map", MapType.Map, Utm);
        // The group's name "Site A" turns into "site_a" in the URL that the URL test expects.
        var group = LayerFactory.Instance.CreateGroupLayer(map, 0, "Site A");
        var wells = (FeatureLayer)LayerFactory.Instance.CreateLayer(new Uri(Path.Combine(_gdb, "Wells")), group);
        // Opening the pane makes this map's view MapView.Active, which OpenViewer and the map-tool
        // test read.
        await FrameworkApplication.Panes.CreateMapPaneAsync(map);
        return (map, group, wells);
    }

    /// <summary>The viewer of the active map, opened as the open button does; its messages are recorded.</summary>
    private ChromePaneViewModel OpenViewer()
    {
        // Built on MapView.Active, so a map pane must already be open.
        var viewer = ChromePaneViewModel.Create(MapView.Active, false);
        viewer.WebAppEventSent += (type, args) => _messages.Add((type, args));
        return viewer;
    }

    /// <summary>
    /// OnClick is not public, so it is called through reflection, which runs the button's own
    /// handler as a click would.
    /// </summary>
    private static void Click(ArcGIS.Desktop.Framework.Contracts.Button button) =>
        button.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(button, null);

    /// <summary>
    /// A bridge as the view makes it for the page, but without the view (a WPF control): the
    /// queries tested here use only the bridge's answer callback.
    /// </summary>
    private static T Bridge<T>(Action<string, object> callback) where T : ProBridgeBase
    {
        // No constructor runs, so every field is left at its default except the two set below.
        var bridge = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        // These strings must match the private field names in ProBridgeBase; if a field is
        // renamed, GetField returns null and the ! turns that into a NullReferenceException.
        typeof(ProBridgeBase).GetField("requestResultcallback", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(bridge, callback);
        typeof(ProBridgeBase).GetField("logger", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(bridge, NullLogger.Instance);
        return bridge;
    }

    /// <summary>A bridge request, answered later through the bridge's callback.</summary>
    private static async Task<object> Answer(Func<Action<string, object>, string> request)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on whatever
        // thread the bridge calls back on.
        var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request returns a JSON reply at once, and its result arrives later through the
        // callback; TrySetResult ignores any call after the first.
        var reply = request((_, result) => done.TrySetResult(result));
        Assert.True(JsonDocument.Parse(reply).RootElement.TryGetProperty("requestId", out _));
        // Throws a TimeoutException if the callback has not been called within 30 seconds.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task BridgeQueryReturnsTheFeaturesOfAFeatureClass()
    {
        Wells();
        var gdbUri = new Uri(_gdb).AbsoluteUri;

        // The filter drops W20 and the results are ordered by WellName, giving W10 then W30, so
        // features[1] is the well at x = 30.
        var result = await Answer(callback => Bridge<FeatureClassBridge>(callback)
            .Query(gdbUri, "Wells", "WellName <> 'W20'", "WellName", returnGeometry: true, objectIds: null));

        var query = Assert.IsType<QueryResult>(result);
        Assert.Equal(new[] { "W10", "W30" }, query.features.Select(f => f.attributes["WellName"]));
        Assert.Equal(30.0, query.features[1].geometry!["x"]!.GetValue<double>());

        // Asked in another spatial reference, the answer is labelled with that one.
        var projected = await Answer(callback => Bridge<FeatureClassBridge>(callback)
            .Query(gdbUri, "Wells", "", "WellName", returnGeometry: true, outSR: "{\"wkid\":4326}", objectIds: null));
        // The outSR given here as JSON is what the answer's spatialReference reports.
        Assert.Equal(4326, Assert.IsType<QueryResult>(projected).spatialReference!["wkid"]!.GetValue<int>());
    }

    [Fact]
    public async Task BridgeQueryOfAMissingFeatureClassAnswersWithAnError()
    {
        Wells();

        var error = await Answer(callback => Bridge<FeatureClassBridge>(callback)
            .Query(new Uri(_gdb).AbsoluteUri, "NoSuchClass", "", "*", objectIds: null));

        // A failed query answers with a dictionary whose "error" entry holds a "message" that
        // names the bridge method.
        Assert.StartsWith("FeatureClassBridge.Query: ", ((Dictionary<string, string>)((Dictionary<string, object>)error)["error"])["message"]);
    }

    /// <summary>A Float32 GeoTIFF beside the geodatabase: rows from the top, 10 m cells from (1000, 2000).</summary>
    private string Tiff(string name, float[,] rows)
    {
        // The first index counts rows from the top and the second counts columns.
        int h = rows.GetLength(0), w = rows.GetLength(1);
        var path = Path.Combine(Path.GetDirectoryName(_gdb)!, name);
        OSGeo.GDAL.Gdal.AllRegister();
        using var ds = OSGeo.GDAL.Gdal.GetDriverByName("GTiff").Create(path, w, h, 1, OSGeo.GDAL.DataType.GDT_Float32, null);
        // The top-left corner is at (1000, 2000), cells are 10 wide, and the pixel height is
        // negative so rows go south; a 4 by 4 grid covers x 1000..1040 and y 1960..2000.
        ds.SetGeoTransform(new[] { 1000.0, 10, 0, 2000, 0, -10 });
        ds.SetProjection(Utm.Wkt);
        // Cast flattens the array in row-major order, which is the line order that WriteRaster
        // expects.
        ds.GetRasterBand(1).WriteRaster(0, 0, w, h, rows.Cast<float>().ToArray(), w, h, 0, 0);
        return path;
    }

    [Fact]
    public async Task BridgeQueryReturnsTheSamplesOfARasterAtItsPoints()
    {
        var tif = Tiff("depth.tif", new float[4, 4] { { 1, 2, 3, 4 }, { 2, 3, 4, 5 }, { 3, 4, 5, 6 }, { 4, 5, 6, 7 } });
        // A sloped raster (x 1000..1040, y 1960..2000); a point in its top row, one in its right
        // column and one west of the raster, which gets no sample.
        var points = """{"points":[[1015,1998],[1038,1972],[900,1980]],"spatialReference":{"wkid":32631}}""";

        // Point (1015, 1998) falls in column (1015-1000)/10 = 1.5, so 1, and row (2000-1998)/10 =
        // 0.2, so 0, where the value is 2; (1038, 1972) falls in column 3 and row 2, where the
        // value is 6; x = 900 lies off the raster.
        var result = await Answer(callback => Bridge<RasterDatasetBridge>(callback)
            .Samples(new Uri(tif).AbsoluteUri, 0, points, "esriGeometryMultipoint"));

        var samples = Assert.IsType<GetSamplesResult>(result).samples;
        // The point off the raster produces no entry, so the location ids are 0 and 1 and not 0 to
        // 2.
        Assert.Equal(new[] { 0, 1 }, samples.Select(s => s.locationId));
        Assert.Equal(new[] { 2.0, 6.0 }, samples.Select(s => Math.Round(s.value, 3)));

        // Points without a spatial reference are taken in the raster's.
        var bare = await Answer(callback => Bridge<RasterDatasetBridge>(callback)
            .Samples(new Uri(tif).AbsoluteUri, 0, """{"points":[[1015,1998]]}""", "esriGeometryMultipoint"));
        Assert.Equal(2.0, Math.Round(Assert.Single(Assert.IsType<GetSamplesResult>(bare).samples).value, 3));
    }

    [Fact]
    public async Task ToolbarClickReachesTheCurrentViewerAsItsMessage()
    {
        await OpenMap();
        var viewer = OpenViewer();
        // Creating the viewer makes it the current one, which the toolbar buttons send to.
        Assert.Same(viewer, ChromePaneViewModel.CurrentChromeViewer);

        Click(new Cyvelio.Toolbar.View2D());
        Click(new Cyvelio.Toolbar.DrawBuffer());

        // The two clicks produce messages in click order: VIEW_2D carries no arguments, and the
        // buffer button carries enabled = true.
        Assert.Equal(CyvelioWebAppMessageType.VIEW_2D, _messages[0].Type);
        Assert.Empty(_messages[0].Args);
        Assert.Equal(CyvelioWebAppMessageType.ENABLE_CROSS_SECTION_BUFFER, _messages[1].Type);
        Assert.Equal(true, _messages[1].Args["enabled"]);
    }

    [Fact]
    public async Task MapToolRectangleSelectsTheFeaturesUnderIt()
    {
        var (map, _, wells) = await OpenMap();
        OpenViewer();
        var view = MapView.Active;
        // Fixes the map extent the view shows, so the screen rectangle below maps onto a known
        // part of the map.
        view.ZoomTo(EnvelopeBuilderEx.CreateEnvelope(0, 0, 100, 200, Utm));

        // The rectangle a user drags over the left half of the view, in screen pixels.
        var sketch = EnvelopeBuilderEx.CreateEnvelope(0, 0, 250, 700);
        // The tool without its constructor, which only sets up the sketch and a WPF cursor.
        var tool = (ViewDataMapTool)RuntimeHelpers.GetUninitializedObject(typeof(ViewDataMapTool));
        // The sketch-completion handler is not public; it is called with a screen-pixel envelope
        // and its Task<bool> is awaited so the message is in place before the asserts.
        await (Task<bool>)tool.GetType().GetMethod("OnSketchCompleteAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tool, new object[] { sketch })!;

        var message = Assert.Single(_messages);
        Assert.Equal(CyvelioWebAppMessageType.VIEW_FEATURES, message.Type);
        var layer = Assert.Single((List<Dictionary<string, object>>)message.Args["layers"]);
        Assert.Equal(DataServiceInfo.LayerIdFromLayer(wells), layer["id"]);
        // Only W10 and W20 fall under the rectangle, so W30 (ObjectID 3) is left out.
        Assert.Equal(new long[] { 1, 2 }, (List<long>)layer["objectIds"]);
    }

    [Fact]
    public async Task TocTreeHoldsTheViewersGroupFeatureLayerAndRaster()
    {
        var (map, group, wells) = await OpenMap();
        var viewer = OpenViewer();
        object changedBy = null;
        EventHandler changed = (sender, _) => changedBy = sender;
        // A static event, so the handler is removed in finally to keep it from reaching later
        // tests.
        ChromePaneViewModel.ChromePaneViewModelChanged += changed;
        try
        {
            // Serializes one page item; the raster item has no layer, so its mapLayerId is null.
            string Item(string id, string parent, ContentItemType type, string name, Layer layer) => JsonSerializer.Serialize(new
            {
                id, parentId = parent, type = type.ToString(), name, @checked = true,
                mapLayerId = layer == null ? null : DataServiceInfo.LayerIdFromLayer(layer),
            });
            // The payload lists the child "w" before its parent "g", so the tree must be built
            // whatever the order.
            viewer.browserObserver.OnJsonMessageReceived(
                $"{{\"type\":\"ITEM_CREATED\",\"payload\":[{Item("w", "g", ContentItemType.FEATURELAYER, "Wells", wells)}," +
                $"{Item("g", null, ContentItemType.GROUPLAYERITEM, "Site A", group)},{Item("r", null, ContentItemType.RASTERLAYER, "Depth", null)}]}}");
        }
        finally
        {
            ChromePaneViewModel.ChromePaneViewModelChanged -= changed;
        }

        Assert.Same(viewer, changedBy);
        var items = viewer.FileItems;
        Assert.IsType<FeatureClassItem>(items.Single(i => i.Id == "w"));
        var site = Assert.IsType<GroupLayerItem>(items.Single(i => i.Id == "g"));
        Assert.IsType<RasterItem>(items.Single(i => i.Id == "r"));
        Assert.Equal("w", Assert.Single(site.Children).Id);
        Assert.Equal(new[] { "g", "r" }, items.Where(i => i.ParentId == null).Select(i => i.Id).OrderBy(i => i));
        // The item's mapLayerId leads back to the same layer object on the map.
        Assert.Same(wells, viewer.LayerFromTocItemId("w"));
    }

    [Fact]
    public async Task TickingATocItemTellsTheViewer()
    {
        await OpenMap();
        var viewer = OpenViewer();
        viewer.browserObserver.OnJsonMessageReceived(
            "{\"type\":\"ITEM_CREATED\",\"payload\":[{\"id\":\"w\",\"type\":\"FEATURELAYER\",\"name\":\"Wells\",\"checked\":true}]}");
        // Drops what the item creation sent, so only the tick's message is counted.
        _messages.Clear();

        // Unticking the item locally is what sends ITEM_CHECKED with checked = false.
        viewer.FileItems.Single().IsChecked = false;
        // The page's update then sets the item back to checked without adding a message, as the
        // final assert shows.
        viewer.browserObserver.OnJsonMessageReceived(
            "{\"type\":\"ITEM_UPDATED\",\"payload\":[{\"id\":\"w\",\"type\":\"FEATURELAYER\",\"name\":\"Wells\",\"checked\":true}]}");

        var message = Assert.Single(_messages);
        Assert.Equal(CyvelioWebAppMessageType.ITEM_CHECKED, message.Type);
        Assert.Equal("w", message.Args["id"]);
        Assert.Equal(false, message.Args["checked"]);
        Assert.True(viewer.FileItems.Single().IsChecked);
    }

    [Fact]
    public async Task ScreenshotIsStoredAsAnAttachmentRowInANewFeatureClass()
    {
        using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(_gdb))))
        {
            var schema = new SchemaBuilder(gdb);
            schema.Create(new FeatureClassDescription("CyvelioScreenShot",
                new[] { FieldDescription.CreateObjectIDField(), FieldDescription.CreateStringField("Name", 255), FieldDescription.CreateIntegerField("WidthPixels") },
                new ShapeDescription(GeometryType.Polygon, Utm)));
            Assert.True(schema.Build());
        }
        // Attachments must be enabled on the feature class before AddFeature can store the image
        // with the row.
        var (enabled, message) = await GPUtils.EnableFeatureClassAttachment(_gdb, "CyvelioScreenShot");
        Assert.True(enabled, message);

        var target = JsonSerializer.Serialize(new ProInputItem("CyvelioScreenShot", _gdb, "CyvelioScreenShot"));
        // A few bytes that are compared byte for byte with the stored attachment.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // The answer is the new feature's ObjectID, boxed as a long, which the (long) cast below
        // unboxes.
        var oid = await Answer(callback => Bridge<ProUtilBridge>(callback).AddFeature(target,
            "{\"rings\":[[[0,0],[0,10],[10,10],[10,0],[0,0]]],\"spatialReference\":{\"wkid\":32631}}",
            "{\"Name\":\"View 1\",\"WidthPixels\":1920}",
            JsonSerializer.Serialize(new { name = "view1.png", contentType = "image/png", data = Convert.ToBase64String(png) })));

        using var fc = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(_gdb))).OpenDataset<FeatureClass>("CyvelioScreenShot");
        using var cursor = fc.Search(new QueryFilter { ObjectIDs = new[] { (long)oid } });
        Assert.True(cursor.MoveNext());
        var row = (Feature)cursor.Current;
        Assert.Equal("View 1", row["Name"]);
        Assert.Equal(1920, Convert.ToInt32(row["WidthPixels"]));
        var attachment = Assert.Single(row.GetAttachments());
        Assert.Equal("view1.png", attachment.Name);
        Assert.Equal(png, attachment.Data.ToArray());
    }

    [Fact]
    public async Task DataServiceInfoUrlsFollowTheLayerKind()
    {
        var (map, group, wells) = await OpenMap();
        var sketch = LayerFactory.Instance.CreateLayer<GraphicsLayer>(new GraphicsLayerCreationParams { Name = "Cross section 1" }, map);

        // URLs name the map by the name taken from its URI.
        var mapName = DataServiceInfo.GetNameFromCIMPATH(map.URI);
        Assert.Equal($"http://pro/featurelayer/?map={mapName}&layer=wells", DataServiceInfo.ProUrlFromLayer(wells));
        // Layer names appear lower-cased with spaces turned to underscores: "Wells" becomes wells
        // and "Site A" becomes site_a.
        Assert.Equal($"http://pro/grouplayer/?map={mapName}&layer=site_a", DataServiceInfo.ProUrlFromLayer(group));
        // A graphics layer has no URL and its type is UNKNOWN.
        Assert.Null(DataServiceInfo.ProUrlFromLayer(sketch));
        Assert.Equal(DataServiceType.UNKNOWN, DataServiceInfo.GetLayerType(sketch));

        // Add Data of a feature class and of a raster dataset, as the ribbon's button hands them on.
        var added = new List<DataServiceInfo>();
        OpenViewer().AddDataEvent += added.Add;
        // A 1 by 1 raster of zeros is enough, since only its path is used.
        var tif = Tiff("depth.tif", new float[1, 1]);
        GroundModelModule.Current.HandleToolbarAddDataEvents(ArcGIS.Desktop.Core.ItemFactory.Instance.Create(Path.Combine(_gdb, "Wells")));
        GroundModelModule.Current.HandleToolbarAddDataEvents(ArcGIS.Desktop.Core.ItemFactory.Instance.Create(tif));
        Assert.Matches("^http://pro/featureclass/\\?gdb=file:.*/viewer.gdb&featureclass=Wells$", added[0].ProUrl);
        Assert.Matches("^http://pro/rasterdataset/\\?path=file:.*/depth.tif$", added[1].ProUrl);
        // The layer id survives the trip through the layer's URL.
        Assert.Equal(DataServiceInfo.LayerIdFromLayer(wells), DataServiceInfo.LayerIdFromUrl(DataServiceInfo.ProUrlFromLayer(wells)!));
    }

    [Fact]
    public async Task GroupLayerInfoOfAGroupHoldingAGeodatabaseLayerAnswers()
    {
        var (_, group, wells) = await OpenMap();

        // What GroupLayerBridge.Info answers once it has found the group by name.
        var result = await Answer(callback => Bridge<GroupLayerBridge>(callback)
            .TaskToJSONString(LayerUtils.GroupLayerGetInfo(group), typeof(GroupLayerBridge).GetMethod("Info")!));

        var info = Assert.IsType<GroupLayerInfo>(result);
        Assert.Equal(DataServiceInfo.ProUrlFromLayer(group), info.URI);
        var sub = Assert.Single(info.subLayers);
        Assert.Equal(DataServiceInfo.LayerIdFromLayer(wells), sub.Id);
        Assert.Equal(DataServiceInfo.LayerIdFromLayer(wells), DataServiceInfo.LayerIdFromUrl(sub.Url));
    }
}
