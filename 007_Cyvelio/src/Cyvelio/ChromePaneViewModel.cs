/*
 * Ties one viewer page to one map by turning traffic between ArcGIS Pro and the page into message
 * types with argument dictionaries. Outgoing messages are raised on WebAppEventSent, AddDataEvent
 * or AddDataSetsEvent. Incoming browserObserver events update FileItems, the info bar, graphics
 * over the map view and the ribbon states. Ribbon, module and TOC events are shared by all open
 * viewers, so each handler first checks that this pane is the static CurrentChromeViewer. The
 * constructor's subscriptions are removed in UninitializeAsync or PaneAboutToClose, and the page
 * is loaded only once the view's WebView2 reports it is ready.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Cyvelio.Toolbar;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cyvelio
{
    /// <summary>
    /// The viewer pane of one map (DAML pane PelriZa_UI_ChromePane, view ChromePaneView). It is
    /// docked under its map's view and bound to the map by its URI. Messages for the page go out
    /// through WebAppEventSent, AddDataEvent and AddDataSetsEvent, which the view posts to the
    /// WebView2; messages from the page come in through browserObserver. The pane keeps the
    /// viewer's table of contents (FileItems), follows the ribbon's toolbar events and the TOC's
    /// events while it is the current viewer, and passes map and layer changes on to the page.
    /// </summary>
    internal class ChromePaneViewModel : TOCMapPaneProviderPane
    {
        /// <summary>
        /// This ID is both the DAML ID that Panes.Create opens and the ViewType written into the
        /// view, so the two uses must stay the same string.
        /// </summary>
        private const string _viewPaneID = "PelriZa_UI_ChromePane";
        /// <summary>
        /// Keys of the CIMGenericView properties that Create writes. The constructor and
        /// InitializeAsync read them back from the view, not from Create's arguments, so any view
        /// carrying them opens the same map in the same mode.
        /// </summary>
        private const string MapUriKey = "MAPURI";
        private const string AsGlobeKey = "ASGLOBE";

        /// <summary>
        /// Only one pane is current at a time, and the handlers of shared ribbon and TOC events
        /// compare themselves with it to decide whether to answer.
        /// </summary>
        private static ChromePaneViewModel _currentChromeViewer;

        /// <summary>The number of viewer panes opened and not yet closed.</summary>
        public static int BrowserCount;

        /// <summary>Raised with the new current viewer as sender (null when there is none).</summary>
        public static event EventHandler CurrentChromeChanged;

        /// <summary>Raised, with the viewer as sender, when the page changes the table of contents.</summary>
        public static event EventHandler ChromePaneViewModelChanged;

        /// <summary>
        /// pro_event names the message and args holds its fields; the one-argument SendWebAppEvent
        /// passes an empty dictionary.
        /// </summary>
        public delegate void WebAppEvent(CyvelioWebAppMessageType pro_event, Dictionary<string, object> args);

        /// <summary>A message for the page; the view posts it.</summary>
        public event WebAppEvent WebAppEventSent;

        /// <summary>A data set for the page to load; the view posts it as ADD_DATA_FROM_URL.</summary>
        public event GroundModelModule.AddData AddDataEvent;

        /// <summary>Data sets for the page to load; the view posts them as ADD_DATA_SETS_FROM_URL.</summary>
        public event GroundModelModule.AddDataSets AddDataSetsEvent;

        private readonly ILogger _logger;
        /// <summary>
        /// A new pane counts as 3D until the page reports its active tab through TAB_ACTIVATED or
        /// ACTIVE_WINDOW.
        /// </summary>
        private VIEW_MODE _viewMode = VIEW_MODE.VIEW_MODE_3D;
        /// <summary>
        /// Kept as text, exactly as the ribbon's box gives it; only a value that parses as a number
        /// reaches the info bar or the clip message.
        /// </summary>
        private string _bufferText = string.Empty;
        /// <summary>
        /// Holds at most one graphic per kind (the cursor point, the 2D view outline or the
        /// cross-section buffer), and a new graphic of a kind replaces the previous one.
        /// </summary>
        private readonly Dictionary<BrowserObserverEvent, MapOverlayGraphics> _overlays = new Dictionary<BrowserObserverEvent, MapOverlayGraphics>();

        /// <summary>
        /// Carries the page's messages: BrowserTocUpdated goes to OnBrowserTocUpdated for the table
        /// of contents and the active window, and BrowserObserverUpdated goes to
        /// OnBrowserObserverUpdated for z scale, tabs, cursor, overlays, seismic state and zoom.
        /// </summary>
        internal readonly BrowserObserver browserObserver;

        public ChromePaneViewModel(CIMView view) : base(view)
        {
            _dockUnderMapView = true;
            _logger = GroundModelCore.Resolve<ILogger>();
            var properties = (view as CIMGenericView)?.ViewProperties;
            // A missing ASGLOBE property, or one that is not the boolean true, counts as false,
            // and the pane is then not a globe viewer.
            IgnoreStartupScene = properties != null && properties.TryGetValue(AsGlobeKey, out var asGlobe) && asGlobe is true;

            // Starts empty; ITEM_CREATED messages from the page fill it.
            FileItems = new List<TocItem>();
            InfoBar = new InfoBarViewModel(this);

            browserObserver = new BrowserObserver();
            browserObserver.BrowserTocUpdated += OnBrowserTocUpdated;
            browserObserver.BrowserObserverUpdated += OnBrowserObserverUpdated;

            // These four subscriptions are to module or static events that outlive the pane, and
            // Unsubscribe must remove the same four.
            GroundModelModule.Current.ToolbarEventHandlers += OnToolbarEvent;
            GroundModelModule.Current.AddDataEvent += OnModuleAddData;
            TOCViewModel.TOCEventHandler += OnTOCEvent;
            TocItem.TocItemEvent += OnTOCEvent;

            BrowserCount++;
        }

        #region Creation and the current viewer

        /// <summary>
        /// Opens a viewer for the map of this view. A globe viewer does not load the scene saved
        /// with the project.
        /// </summary>
        public static ChromePaneViewModel Create(MapView mapView, bool asGlobe)
        {
            // The map URI and the globe flag travel inside the view rather than as arguments,
            // because the framework builds the pane from this view alone.
            var view = new CIMGenericView
            {
                ViewType = _viewPaneID,
                ViewProperties = new Dictionary<string, object>
                {
                    { MapUriKey, mapView.Map.URI },
                    { AsGlobeKey, asGlobe },
                },
            };
            // The cast gives null if the framework returns a pane of another type.
            return FrameworkApplication.Panes.Create(_viewPaneID, new object[] { view }) as ChromePaneViewModel;
        }

        /// <summary>The viewer the ribbon and the table of contents work on.</summary>
        public static ChromePaneViewModel CurrentChromeViewer
        {
            get => _currentChromeViewer;
            set
            {
                // Setting the pane that is already current raises nothing.
                if (_currentChromeViewer == value)
                    return;
                var previous = _currentChromeViewer;
                _currentChromeViewer = value;
                // The args carry the previous viewer as well as the new one, so a listener can
                // tell which viewer lost focus.
                CurrentChromeChanged?.Invoke(value, new CurrentChromeChangedEventArgs { previous = previous, newCurrent = value });
            }
        }

        public static ChromePaneViewModel getChromePaneViewModelForMap(string mapUri)
        {
            // Returns the first open pane whose MapURI matches, or null when the map has no
            // viewer.
            return FrameworkApplication.Panes.OfType<ChromePaneViewModel>().FirstOrDefault(p => p.MapURI == mapUri);
        }

        /// <summary>The ribbon states of a map that has this viewer open.</summary>
        public void ActivateBrowserStates()
        {
            // With this viewer open, the map cannot get another viewer.
            FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewerCanBeCreated");
            // In 2D, creating the 2D viewer is switched off and the 2D mode state is switched on;
            // in any other mode it is the other way round.
            if (ViewMode == VIEW_MODE.VIEW_MODE_2D)
            {
                FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewer2DCanBeCreated");
                FrameworkApplication.State.Activate("PelriZa_state_chromeViewerMode2D");
            }
            else
            {
                FrameworkApplication.State.Activate("PelriZa_state_chromeViewer2DCanBeCreated");
                FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewerMode2D");
            }
        }

        /// <summary>The ribbon states of a map without a viewer: one can be created.</summary>
        public static void DeactivateBrowserStates()
        {
            // The reverse of ActivateBrowserStates: both creation states are on and the 2D mode
            // state is off.
            FrameworkApplication.State.Activate("PelriZa_state_chromeViewerCanBeCreated");
            FrameworkApplication.State.Activate("PelriZa_state_chromeViewer2DCanBeCreated");
            FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewerMode2D");
        }

        public override CIMView ViewState
        {
            get
            {
                // The pane's instance ID is copied in every time the state is read, so the
                // returned view names this pane instance.
                _cimView.InstanceID = (int)InstanceID;
                return _cimView;
            }
        }

        protected override async Task InitializeAsync()
        {
            // Only a view that carries a string MAPURI is bound to a map; without one the pane is
            // initialized with no map and keeps its default caption.
            if ((_cimView as CIMGenericView)?.ViewProperties is { } properties &&
                properties.TryGetValue(MapUriKey, out var mapUri) && mapUri is string uri)
            {
                // The URI must be set before the caption is built, because GetMapName looks the
                // map up by MapURI.
                await SetMapURI(uri);
                // Falls back to the raw URI when no map with that URI is found.
                Caption = "Viewer - " + (GetMapName() ?? uri);
            }
            await base.InitializeAsync();
        }

        protected override async Task UninitializeAsync()
        {
            // Overlays are disposed only in PaneAboutToClose, not here.
            Unsubscribe();
            await base.UninitializeAsync();
        }

        /// <summary>The module closes the pane: its overlays and subscriptions go with it.</summary>
        public void PaneAboutToClose()
        {
            // Disposing each handle removes its graphic from the map view, and clearing the
            // dictionary keeps a later RemoveOverlay from disposing it again.
            foreach (var overlay in _overlays.Values)
                overlay.disposable?.Dispose();
            _overlays.Clear();
            // Unsubscribe can run both here and in UninitializeAsync; removing a C# event handler
            // that is not subscribed has no effect.
            Unsubscribe();
        }

        private void Unsubscribe()
        {
            GroundModelModule.Current.ToolbarEventHandlers -= OnToolbarEvent;
            GroundModelModule.Current.AddDataEvent -= OnModuleAddData;
            TOCViewModel.TOCEventHandler -= OnTOCEvent;
            TocItem.TocItemEvent -= OnTOCEvent;
        }

        #endregion

        #region State

        public InfoBarViewModel InfoBar { get; }

        /// <summary>The viewer's table of contents, as the page reports it.</summary>
        public List<TocItem> FileItems { get; private set; }

        /// <summary>True once the page has been loaded into the view.</summary>
        public bool Initialized { get; private set; }

        /// <summary>A globe viewer starts without the scene saved in the project.</summary>
        public bool IgnoreStartupScene { get; }

        public VIEW_MODE ViewMode
        {
            get => _viewMode;
            set
            {
                // SetProperty returns true only when the value really changes, so the info bar is
                // updated once per change.
                if (SetProperty(ref _viewMode, value, () => ViewMode))
                    InfoBar.ViewMode = value;
            }
        }

        /// <summary>The cross-section buffer distance, as the ribbon's buffer box last set it.</summary>
        public string BufferText
        {
            get => _bufferText;
            set
            {
                // Text that does not parse is still stored but leaves the info bar's distance as
                // it was: "25" sets 25, while "abc" only changes the text.
                if (SetProperty(ref _bufferText, value, () => BufferText) && double.TryParse(value, out var distance))
                    InfoBar.SetBufferDistanceFromBrowser(distance);
            }
        }

        public string GetMapUri() => MapURI;

        public MapView MapView => GetMapView();

        /// <summary>
        /// Null when the map is not open in a map view.
        /// </summary>
        public MapView GetMapView() => GroundModelModule.FindMapViewByURI(MapURI);

        /// <summary>
        /// Falls back to looking up the project's map by URI, so the name and spatial reference can
        /// still be found while no view of the map is open.
        /// </summary>
        public Map GetMap() => GetMapView()?.Map ?? LayerUtils.GetMapByUri(MapURI);

        /// <summary>The map's name; scenes are kept in the project under it.</summary>
        public string GetMapName() => GetMap()?.Name;

        public SpatialReference getMapSpatialReference() => GetMap()?.SpatialReference;

        public string GetBrowserSceneFromSettings()
        {
            var mapName = GetMapName();
            // Null when there is no map; otherwise the module looks up the scene stored under the
            // map's name.
            return mapName == null ? null : GroundModelModule.Current.GetBrowserSceneFromSettings(mapName);
        }

        /// <summary>The layer of the map that a TOC item shows, or null.</summary>
        public Layer LayerFromTocItemId(string tocItemId)
        {
            // A TOC item points to a map layer through MapLayerId, and the layer is found by
            // comparing that ID with LayerIdFromLayer over all layers, including those inside
            // group layers.
            var item = FileItems.Find(i => i.Id == tocItemId);
            if (item?.MapLayerId == null)
                return null;
            return GetMap()?.GetLayersAsFlattenedList().FirstOrDefault(l => DataServiceInfo.LayerIdFromLayer(l) == item.MapLayerId);
        }

        #endregion

        #region Messages to the page

        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event)
        {
            // The page gets an empty argument object rather than null.
            SendWebAppEvent(pro_event, new Dictionary<string, object>());
        }

        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event, Dictionary<string, object> args)
        {
            // When nothing has subscribed, as before a view is attached, the message is dropped.
            WebAppEventSent?.Invoke(pro_event, args);
        }

        /// <summary>Hands a layer of the map to the page to load.</summary>
        public void AddLayer(Layer layer)
        {
            // Unlike AddAllDataFromMap, this sends the layer even when its type is UNKNOWN.
            AddDataEvent?.Invoke(DataServiceInfoFromLayer(layer));
        }

        /// <summary>Every layer of the map the page can show goes to it, in one message.</summary>
        private void AddAllDataFromMap()
        {
            var map = GetMap();
            if (map == null)
                return;
            // Takes only the map's top-level layers (map.Layers, not the flattened list) and drops
            // those of type UNKNOWN; a list that ends up empty is still sent.
            var infos = map.Layers.Select(DataServiceInfoFromLayer).Where(i => i.type != DataServiceType.UNKNOWN).ToList();
            AddDataSetsEvent?.Invoke(infos);
        }

        /// <summary>A map layer as the page loads it: by its pro URL, shown in this viewer's mode.</summary>
        private DataServiceInfo DataServiceInfoFromLayer(Layer layer)
        {
            // ViewMode is read when the message is built, so the same layer loads into 2D or 3D
            // depending on the viewer's current tab.
            var info = new DataServiceInfo
            {
                type = DataServiceInfo.GetLayerType(layer),
                LayerName = layer.Name,
                LayerId = DataServiceInfo.GetLayerId(layer),
                LayerCIMPath = layer.URI,
                MapName = DataServiceInfo.GetMapName(layer.Map),
                MapURL = layer.Map.URI,
                display = true,
                ViewMode = ViewMode,
            };
            // Only the direct parent group layer is recorded.
            if (layer.Parent is GroupLayer parent)
            {
                info.ParentLayerName = parent.Name;
                info.ParentLayerId = DataServiceInfo.GetLayerId(parent);
                info.ParentLayerCIMPath = parent.URI;
            }
            return info;
        }

        public void ReloadLayer(Layer layer)
        {
            SendWebAppEvent(CyvelioWebAppMessageType.RELOAD_FEATURE_LAYER, LayerMessage(layer));
        }

        public void dispatchRowSelectedEvent(BasicFeatureLayer layer, List<long> objectIds)
        {
            var args = LayerMessage(layer);
            // The object IDs ride in the same dictionary as the layer's identity fields.
            args["objectIds"] = objectIds;
            SendWebAppEvent(CyvelioWebAppMessageType.ROW_SELECTED, args);
        }

        public void SeismicInterpretationDelete()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.SEISMIC_INTERPRETATION_DELETE);
        }

        public void SeismicInterpretationCancel()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.SEISMIC_INTERPRETATION_CANCEL);
        }

        /// <summary>Sets the viewer's view to the extent the map view shows.</summary>
        public void ZoomToMap()
        {
            // Without an open map view there is no extent, so nothing is sent.
            var mapView = GetMapView();
            if (mapView == null)
                return;
            // The extent is parsed into a JsonNode so that it is sent as a JSON object rather than
            // as an escaped string.
            SendWebAppEvent(CyvelioWebAppMessageType.ZOOM_TO_MAP, new Dictionary<string, object>
            {
                { "extent", JsonNode.Parse(mapView.Extent.ToJson()) },
            });
        }

        /// <summary>How a map layer is named in messages: its map/layer id, name and URL.</summary>
        private static Dictionary<string, object> LayerMessage(Layer layer)
        {
            // The id is the same value that LayerFromTocItemId compares with a TOC item's
            // MapLayerId.
            var args = new Dictionary<string, object>
            {
                { "id", DataServiceInfo.LayerIdFromLayer(layer) },
                { "name", layer.Name },
                { "url", DataServiceInfo.ProUrlFromLayer(layer) },
                { "visible", layer.IsVisible },
            };
            // Only a layer inside a group layer gets a parentId key; top-level layers leave it
            // out.
            if (layer.Parent is GroupLayer parent)
                args["parentId"] = DataServiceInfo.LayerIdFromLayer(parent);
            return args;
        }

        private Dictionary<string, object> LayersMessage(IEnumerable<Layer> layers)
        {
            // Layers of other maps and layers that are not operational are filtered out, so an
            // event that names only such layers sends an empty list.
            return new Dictionary<string, object>
            {
                { "layers", layers.Where(l => l.Map?.URI == MapURI && l.MapLayerType == MapLayerType.Operational).Select(LayerMessage).ToList() },
            };
        }

        /// <summary>Features per layer, by object id.</summary>
        private static Dictionary<string, object> FeaturesMessage(Dictionary<BasicFeatureLayer, List<long>> features)
        {
            // A null feature dictionary sends an empty layer list.
            return new Dictionary<string, object>
            {
                {
                    "layers", (features ?? new Dictionary<BasicFeatureLayer, List<long>>()).Select(kv =>
                    {
                        var layer = LayerMessage(kv.Key);
                        layer["objectIds"] = kv.Value;
                        return layer;
                    }).ToList()
                },
            };
        }

        #endregion

        #region Map events (from the module)

        public void onMapViewInitialized()
        {
            // If the WebView2 is not ready yet, nothing happens, and the page stays unloaded until
            // a later call succeeds.
            LoadPageIntoView();
        }

        public void OnLayersAdded(LayerEventsArgs args)
        {
            // The layer handlers forward only this map's operational layers (see LayersMessage),
            // so an event raised for another map sends an empty list.
            SendWebAppEvent(CyvelioWebAppMessageType.LAYER_ADDED, LayersMessage(args.Layers));
        }

        public void OnLayersRemoved(LayerEventsArgs args)
        {
            SendWebAppEvent(CyvelioWebAppMessageType.LAYER_REMOVED, LayersMessage(args.Layers));
        }

        public void OnLayersMoved(LayerEventsArgs args)
        {
            SendWebAppEvent(CyvelioWebAppMessageType.LAYER_MOVED, LayersMessage(args.Layers));
        }

        public void OnMapMemberPropertiesChanged(MapMemberPropertiesChangedEventArgs args)
        {
            SendWebAppEvent(CyvelioWebAppMessageType.MAP_MEMBER_CHANGED, LayersMessage(args.MapMembers.OfType<Layer>()));
        }

        /// <summary>The viewer's windows follow the map's spatial reference.</summary>
        public void OnMapPropertyChanged(Map map)
        {
            // The module passes every map that changes; only this pane's own map updates the
            // caption or the spatial reference.
            if (map.URI != MapURI)
                return;
            Caption = "Viewer - " + map.Name;
            if (map.SpatialReference != null)
            {
                // All of the page's windows switch to the map's new spatial reference; a map
                // without one leaves them as they are.
                SendWebAppEvent(CyvelioWebAppMessageType.SET_ALL_WINDOWS_SPATIAL_REFERENCE, new Dictionary<string, object>
                {
                    { "sref", JsonNode.Parse(map.SpatialReference.ToJson()) },
                });
            }
        }

        #endregion

        #region Ribbon and TOC events

        /// <summary>
        /// A data set the ribbon's Add Data chose; the current viewer passes it to the page.
        /// </summary>
        private void OnModuleAddData(DataServiceInfo datainfo)
        {
            // Only the current viewer passes the module's data on, so one Add Data reaches a
            // single page.
            if (this == CurrentChromeViewer)
                AddDataEvent?.Invoke(datainfo);
        }

        /// <summary>The ribbon's controls drive the current viewer, each with its message.</summary>
        private void OnToolbarEvent(object sender, EventArgs e)
        {
            // Every viewer still subscribed receives each ribbon event, and all but the current
            // viewer ignore it; event args of another type are also ignored.
            if (this != CurrentChromeViewer || e is not ToolBarEventArgs args)
                return;
            switch (args.EventType)
            {
                case ToolBarEvent.ZOOM_TO_SCENE: SendWebAppEvent(CyvelioWebAppMessageType.ZOOM_TO_SCENE); break;
                case ToolBarEvent.BOOKMARK: SendWebAppEvent(CyvelioWebAppMessageType.BOOKMARK); break;
                case ToolBarEvent.VIEW_BOOKMARKS: SendWebAppEvent(CyvelioWebAppMessageType.VIEW_BOOKMARKS); break;
                case ToolBarEvent.DOWNLOAD_BOOKMARKS: SendWebAppEvent(CyvelioWebAppMessageType.DOWNLOAD_BOOKMARKS); break;
                case ToolBarEvent.ADD_DATA_FROM_URL: SendWebAppEvent(CyvelioWebAppMessageType.ADD_DATA_FROM_URL_DIALOG); break;
                case ToolBarEvent.ADD_DATA_FROM_MAP: AddAllDataFromMap(); break;
                case ToolBarEvent.ADD_DATA_FROM_SCENE_FILE: AddSceneFromFile(); break;
                case ToolBarEvent.MEASURE: SendWebAppEvent(CyvelioWebAppMessageType.MEASURE); break;
                case ToolBarEvent.VIEW_2D:
                    SendWebAppEvent(CyvelioWebAppMessageType.VIEW_2D);
                    // The 2D mode ribbon state switches at once, without waiting for the page's
                    // TAB_ACTIVATED report.
                    FrameworkApplication.State.Activate("PelriZa_state_chromeViewerMode2D");
                    break;
                case ToolBarEvent.VIEW_3D:
                    SendWebAppEvent(CyvelioWebAppMessageType.VIEW_3D);
                    FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewerMode2D");
                    break;
                case ToolBarEvent.VIEW_LOG_VIEW: SendWebAppEvent(CyvelioWebAppMessageType.VIEW_LOG_VIEW); break;
                case ToolBarEvent.VIEW_TOC: SendWebAppEvent(CyvelioWebAppMessageType.VIEW_TOC); break;
                case ToolBarEvent.VIEW_SCENE_AXIS: SendWebAppEvent(CyvelioWebAppMessageType.VIEW_SCENE_AXIS); break;
                case ToolBarEvent.FLIP_AXIS_2D: SendWebAppEvent(CyvelioWebAppMessageType.FLIP_AXIS_2D); break;
                case ToolBarEvent.CLEAR_VIEW: SendWebAppEvent(CyvelioWebAppMessageType.CLEAR_VIEW); break;
                case ToolBarEvent.SET_Z_SCALE:
                    SendWebAppEvent(CyvelioWebAppMessageType.SET_Z_SCALE, new Dictionary<string, object> { { "zscale", args.ZScale } });
                    break;
                case ToolBarEvent.SHOW_CONSOLE: ShowDevConsole(); break;
                // VIEW_FEATURES and SET_CROSS_SECTION_GEOMETRY both send per-layer object IDs;
                // only the message type differs.
                case ToolBarEvent.VIEW_FEATURES: SendWebAppEvent(CyvelioWebAppMessageType.VIEW_FEATURES, FeaturesMessage(args.Features)); break;
                case ToolBarEvent.SET_CROSS_SECTION_GEOMETRY: SendWebAppEvent(CyvelioWebAppMessageType.VIEW_CROSS_SECTION, FeaturesMessage(args.Features)); break;
                case ToolBarEvent.SET_BUFFER_DISTANCE:
                    SendWebAppEvent(CyvelioWebAppMessageType.SET_BUFFER_DISTANCE, new Dictionary<string, object> { { "bufferdistance", args.BufferDistance } });
                    break;
                case ToolBarEvent.DRAW_BUFFER:
                    SendWebAppEvent(CyvelioWebAppMessageType.ENABLE_CROSS_SECTION_BUFFER, new Dictionary<string, object> { { "enabled", args.Checked } });
                    break;
                case ToolBarEvent.ClipToBuffer:
                    var clip = new Dictionary<string, object> { { "projectData", true } };
                    // The clip always sets projectData; the distance is added only when the buffer
                    // text parses, otherwise the message carries no distance.
                    if (double.TryParse(BufferText, out var distance))
                        clip["projectionDistance"] = distance;
                    SendWebAppEvent(CyvelioWebAppMessageType.SET_VIEW_PROPERTIES, clip);
                    break;
                case ToolBarEvent.SCENIC_EFFECTS:
                    // The info bar's flag is set before the message is sent, so it follows the
                    // ribbon button even before the page answers.
                    InfoBar.ScenicEffectsActive = args.Checked;
                    SendWebAppEvent(CyvelioWebAppMessageType.SET_SCENIC_EFFECTS, new Dictionary<string, object> { { "enabled", args.Checked } });
                    break;
                case ToolBarEvent.COLOR_LEGEND:
                    InfoBar.ColorLegendActive = args.Checked;
                    SendWebAppEvent(CyvelioWebAppMessageType.SHOW_COLOR_LEGEND, new Dictionary<string, object> { { "enabled", args.Checked } });
                    break;
                case ToolBarEvent.ACTIVE_WINDOW_SCREENSHOT: SendWebAppEvent(CyvelioWebAppMessageType.REQ_ACTIVE_WINDOW_SCREENSHOT); break;
                case ToolBarEvent.WINDOWS_TILE: SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_TILE); break;
                case ToolBarEvent.WINDOWS_SIDE_BY_SIDE: SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE); break;
                case ToolBarEvent.WINDOWS_SIDE_BY_SIDE_VERTICAL: SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE_VERTICAL); break;
                case ToolBarEvent.SEISMIC_INTERPRETATION_START: SendWebAppEvent(CyvelioWebAppMessageType.SEISMIC_INTERPRETATION_START); break;
                case ToolBarEvent.SEISMIC_AUTOTRACK_PARAMS_MODIFIED:
                    SendWebAppEvent(CyvelioWebAppMessageType.SEISMIC_INTERPRETATION_AUTOTRACK_PARAMETERS_MODIFIED, args.AutotrackParams ?? new Dictionary<string, object>());
                    break;
                case ToolBarEvent.SEISMIC_INTERPRETATION_DELETE:
                    // The erase is an operation of the map, so it can be undone.
                    GetMap()?.OperationManager.DoAsync(new SeismicInterpretationOperationErase(MapURI));
                    break;
                case ToolBarEvent.SEISMIC_INTERPRETATION_OK: SendWebAppEvent(CyvelioWebAppMessageType.SEISMIC_INTERPRETATION_OK); break;
                // Cancel goes through the public SeismicInterpretationCancel, so it sends the same
                // message as a direct call.
                case ToolBarEvent.SEISMIC_INTERPRETATION_CANCEL: SeismicInterpretationCancel(); break;
                case ToolBarEvent.DELETE_ALL_ITEMS: SendWebAppEvent(CyvelioWebAppMessageType.DELETE_ALL_ITEMS); break;
            }
        }

        /// <summary>A scene file the user picks replaces the viewer's scene.</summary>
        private void AddSceneFromFile()
        {
            // The picker offers only JSON files.
            var dialog = new OpenItemDialog { Title = "Open Scene", MultiSelect = false, BrowseFilter = new BrowseProjectFilter("esri_browseDialogFilters_json_file") };
            if (dialog.ShowDialog() != true)
                return;
            var item = dialog.Items.FirstOrDefault();
            if (item == null)
                return;
            // The file must hold a top-level JSON object. Its properties become the SET_SCENE
            // arguments unchanged, and System.Text.Json leaves their values as JsonElement.
            var scene = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(item.Path));
            SendWebAppEvent(CyvelioWebAppMessageType.SET_SCENE, scene);
        }

        /// <summary>
        /// What the user does in the table of contents reaches the page of the viewer it shows,
        /// each TOC event as the message of the same name.
        /// </summary>
        private void OnTOCEvent(object sender, EventArgs e)
        {
            // The same current-viewer check as for ribbon events.
            if (this != CurrentChromeViewer || e is not TOCEventArgs args)
                return;
            // Every message carries the item's id, and the cases below add their own fields.
            var message = new Dictionary<string, object> { { "id", args.id } };
            switch (args.EventType)
            {
                // These four TOC events map to messages with different names, and each returns at
                // once.
                case TOCEvent.ZOOM_TO: SendWebAppEvent(CyvelioWebAppMessageType.ZOOM_TO_ITEM, message); return;
                case TOCEvent.DELETE: SendWebAppEvent(CyvelioWebAppMessageType.DELETE_ITEM, message); return;
                case TOCEvent.CHECKED:
                    message["checked"] = args.Checked;
                    SendWebAppEvent(CyvelioWebAppMessageType.ITEM_CHECKED, message);
                    return;
                case TOCEvent.EXPANDED:
                    message["expanded"] = args.Expanded;
                    SendWebAppEvent(CyvelioWebAppMessageType.EXPAND_LAYER, message);
                    return;
                // Selection and focus stay inside the TOC, and the page is not told.
                case TOCEvent.SELECTED:
                case TOCEvent.FOCUSED:
                    return;
            }
            // Any other TOC event is sent only if CyvelioWebAppMessageType has a member with
            // exactly its name; an event with no such member is dropped.
            if (!Enum.TryParse(args.EventType.ToString(), out CyvelioWebAppMessageType type))
                return;
            // Only these three events add the checked flag; the others carry the id plus whichever
            // AGS fields are set.
            if (args.EventType is TOCEvent.LOCA_FEATURE_CHECKED or TOCEvent.WELL_TABLE_CHECKED or TOCEvent.WELL_CURVE_CHECKED)
                message["checked"] = args.Checked;
            // Each AGS group or curve field is added only when it is non-null.
            if (args.AGSGroup != null) message["group"] = args.AGSGroup;
            if (args.AGSCurve != null) message["curve"] = args.AGSCurve;
            if (args.AGSGroups != null) message["groups"] = args.AGSGroups;
            if (args.AGSCurves != null) message["curves"] = args.AGSCurves;
            SendWebAppEvent(type, message);
        }

        #endregion

        #region Messages from the page

        /// <summary>
        /// The page created, changed or deleted items of its table of contents: FileItems follows,
        /// each item under its parent, then the listeners (TOC, screenshot pane) are told.
        /// </summary>
        private void OnBrowserTocUpdated(object sender, EventArgs e)
        {
            // Event args of any other type are ignored, and no listener is told.
            if (e is not BrowserEventArgs args)
                return;
            // The flag's earlier value is saved and restored rather than reset to false, so an
            // update applied inside another one leaves the outer update's value in place.
            bool savedApplying = TocItem.isApplyingBrowserUpdate;
            TocItem.isApplyingBrowserUpdate = true;
            try
            {
                switch (args.EventType)
                {
                    case BrowserObserverEvent.ITEM_CREATED:
                        // Items are built through the TOC view model when it has been created,
                        // otherwise with a null model.
                        var tocModel = TOCViewModel.HasBeenCreated ? TOCViewModel.GetTOCViewModel() : null;
                        foreach (var item in args.Items)
                        {
                            // An id already in the list is updated in place, so a repeated
                            // ITEM_CREATED does not add the item twice.
                            var existing = FileItems.Find(i => i.Id == item.id);
                            if (existing != null)
                                existing.Update(item);
                            else
                                FileItems.Add(TOCViewModel.Create(tocModel, item));
                        }
                        // The parent links are rebuilt after each kind of change, because an item
                        // can arrive before its parent.
                        LinkItems();
                        break;
                    case BrowserObserverEvent.ITEM_UPDATED:
                        foreach (var item in args.Items)
                            FileItems.Find(i => i.Id == item.id)?.Update(item);
                        LinkItems();
                        break;
                    case BrowserObserverEvent.ITEM_DELETED:
                        var ids = new HashSet<string>(args.Items.Select(i => i.id));
                        // Only the named items are removed; the children of a removed item stay in
                        // FileItems, and LinkItems then attaches them to no item.
                        FileItems.RemoveAll(i => ids.Contains(i.Id));
                        LinkItems();
                        break;
                    case BrowserObserverEvent.ACTIVE_WINDOW:
                        ApplyActiveWindow(args.payload as ActiveWindow);
                        break;
                }
            }
            finally
            {
                // The finally block restores the flag even when an update throws.
                TocItem.isApplyingBrowserUpdate = savedApplying;
            }
            // Raised after the flag is restored, for each event type including ACTIVE_WINDOW.
            ChromePaneViewModelChanged?.Invoke(this, e);
        }

        /// <summary>Each item's children are the items naming it as their parent, in list order.</summary>
        private void LinkItems()
        {
            // Clearing first keeps children from being added twice when the links are rebuilt.
            foreach (var item in FileItems)
                item.ChildItems.Clear();
            foreach (var item in FileItems)
            {
                // A ParentId that matches no item leaves the child attached to no parent.
                if (item.ParentId != null)
                    FileItems.Find(p => p.Id == item.ParentId)?.ChildItems.Add(item);
            }
        }

        private void ApplyActiveWindow(ActiveWindow window)
        {
            // Nothing changes when the window or its payload is missing.
            if (window?.payload == null)
                return;
            // Maps the tab type to a view mode, so TAB_PAGE_2D gives VIEW_MODE_2D, and any tab
            // type not listed gives VIEW_MODE_UNKNOWN.
            ViewMode = window.payload.windowType switch
            {
                TAB_PAGE.TAB_PAGE_2D => VIEW_MODE.VIEW_MODE_2D,
                TAB_PAGE.TAB_PAGE_3D => VIEW_MODE.VIEW_MODE_3D,
                TAB_PAGE.TAB_PAGE_LOGVIEWER => VIEW_MODE.VIEW_MODE_LOGVIEWER,
                _ => VIEW_MODE.VIEW_MODE_UNKNOWN,
            };
            var properties = window.payload.windowProperties;
            // Any properties object carries a z scale. The type tests below are independent of
            // each other, so one properties object can satisfy more than one of them.
            if (properties != null)
                InfoBar.SetZScaleFromBrowser(properties.zScale);
            if (properties is ViewProperties view)
                InfoBar.TrackCursorInMap = view.trackCursorInMap;
            if (properties is View2DProperties view2D)
            {
                InfoBar.CurrentCrossSectionProperties = view2D;
                InfoBar.RestoreFromActiveWindow(view2D.viewDomain, view2D.seismicDomain);
            }
            if (properties is View3DProperties view3D)
            {
                InfoBar.ScenicEffectsActive = view3D.scenicEffectsEnabled;
                InfoBar.ColorLegendActive = view3D.colorlegendVisible;
                InfoBar.ShowSceneAxisActive = view3D.showAxis;
            }
            // Only the current viewer drives the ribbon states; another pane's active window
            // updates its own info bar and leaves the ribbon alone.
            if (this == CurrentChromeViewer)
                ActivateBrowserStates();
        }

        private void OnBrowserObserverUpdated(object sender, EventArgs e)
        {
            if (e is not BrowserEventArgs args)
                return;
            // Null when the payload is not a JSON object; the cases that read it use
            // null-conditional access.
            var payload = args.payload as JsonObject;
            switch (args.EventType)
            {
                case BrowserObserverEvent.RES_Z_SCALE:
                    // The payload is cast straight to double, so RES_Z_SCALE must carry a boxed
                    // double.
                    InfoBar.SetZScaleFromBrowser((double)args.payload);
                    // The ribbon's spin box is told as well, so it shows the page's scale.
                    SpinBoxViewModel.current?.OnBrowserEvent(this, e);
                    break;
                case BrowserObserverEvent.TAB_ACTIVATED:
                    // A direct cast again: the payload must be a VIEW_MODE value.
                    ViewMode = (VIEW_MODE)args.payload;
                    if (this == CurrentChromeViewer)
                        ActivateBrowserStates();
                    break;
                case BrowserObserverEvent.LOAD_PRO_MAP:
                    AddAllDataFromMap();
                    break;
                case BrowserObserverEvent.RESIZED_VIEWPORT:
                    // The screenshot pane gets the new viewport size only when it has already been
                    // created.
                    if (args.payload is ResizedViewportPayload size && FrameworkApplication.DockPaneManager.IsDockPaneCreated("Cyvelio_ScreenShotDockPane"))
                        SetScreenShotClientSize(size.width, size.height);
                    break;
                case BrowserObserverEvent.UPDATE_CURSOR_POINT:
                    ShowCursorPoint(payload);
                    break;
                case BrowserObserverEvent.REMOVE_CURSOR_POINT:
                    InfoBar.ClearCursorPosition();
                    // The cursor graphic is stored under UPDATE_CURSOR_POINT, so it is removed
                    // with that key.
                    RemoveOverlay(BrowserObserverEvent.UPDATE_CURSOR_POINT);
                    break;
                case BrowserObserverEvent.UPDATE_2DVIEW_OUTLINE:
                    // A payload without a geometry draws nothing, because ShowOverlay ignores
                    // null.
                    ShowOverlay(BrowserObserverEvent.UPDATE_2DVIEW_OUTLINE, payload?["geometry"]);
                    break;
                case BrowserObserverEvent.REMOVE_2DVIEW_OUTLINE:
                    RemoveOverlay(BrowserObserverEvent.UPDATE_2DVIEW_OUTLINE);
                    break;
                case BrowserObserverEvent.UPDATE_CROSS_SECTION_BUFFER:
                    // A buffer update also marks the buffer active, and the distance and the unit
                    // are taken only when present.
                    InfoBar.SetBufferActiveFromBrowser(true);
                    if (payload?["distance"] is JsonValue distance)
                    {
                        InfoBar.SetBufferDistanceFromBrowser(distance.GetValue<double>());
                        // The ribbon's buffer spin box shows the page's distance as text.
                        BufferSpinBoxViewModel.current?.SetValue(distance.GetValue<double>().ToString());
                    }
                    if (payload?["unit"] is JsonValue unit)
                        InfoBar.SetBufferDistanceUnit(unit.GetValue<string>());
                    ShowOverlay(BrowserObserverEvent.UPDATE_CROSS_SECTION_BUFFER, payload?["geometry"]);
                    break;
                case BrowserObserverEvent.REMOVE_CROSS_SECTION_BUFFER:
                    InfoBar.SetBufferActiveFromBrowser(false);
                    RemoveOverlay(BrowserObserverEvent.UPDATE_CROSS_SECTION_BUFFER);
                    break;
                case BrowserObserverEvent.VIEW_SEISMIC_DOMAIN:
                    InfoBar.SetSeismicDomain(payload?["seismicDomain"]?.GetValue<string>());
                    break;
                case BrowserObserverEvent.SEISMIC_INTERPRETATION_STATE_CHANGED:
                    // With no payload the ?. gives a null state, and neither toolbar parameter
                    // changes.
                    var state = payload?.Deserialize<SeismicInterpretationState>();
                    // Each toolbar parameter is updated only when the page sent a value for it.
                    if (state?.AutoTrackMode != null)
                        ComboBoxSyncUtil.UpdateToolbarParameter("AutoTrackMode", state.AutoTrackMode);
                    if (state?.AutoTrackTarget != null)
                        ComboBoxSyncUtil.UpdateToolbarParameter("AutoTrackTarget", state.AutoTrackTarget);
                    break;
                case BrowserObserverEvent.ZOOM_MAP_TO_VIEWER_RESULT:
                    // Accepts either an object holding "extent" or the extent itself as the
                    // payload.
                    ZoomMapTo(payload?["extent"] ?? payload);
                    break;
            }
        }

        /// <summary>The cursor position the page reports shows in the info bar and on the map.</summary>
        private void ShowCursorPoint(JsonObject payload)
        {
            if (payload == null)
                return;
            // These local readers return null for a missing field or a field of another JSON type,
            // so a partial report still updates the info bar with the values it has.
            double? Value(string name) => payload[name] is JsonValue v && v.TryGetValue(out double d) ? d : null;
            string Text(string name) => payload[name] is JsonValue v && v.TryGetValue(out string s) ? s : null;
            // The coordinates are read in the spatial reference the page sends, or in the map's
            // when the page sends none.
            var sref = payload["sref"] is JsonNode srefNode ? SpatialReferenceBuilder.FromJson(srefNode.ToJsonString()) : getMapSpatialReference();
            InfoBar.SetCursorPosition(Value("x"), Value("y"), Value("z"), Value("along"), sref, Text("zUnit"), Text("zDomain"), Text("alongUnit"));
            // A point is drawn only while tracking is on and both x and y are present; z is not
            // needed.
            if (InfoBar.TrackCursorInMap && Value("x") is double x && Value("y") is double y)
            {
                var point = MapPointBuilderEx.CreateMapPoint(x, y, sref);
                ShowOverlay(BrowserObserverEvent.UPDATE_CURSOR_POINT, JsonNode.Parse(point.ToJson()));
            }
        }

        /// <summary>A geometry the page reports is drawn over the map until replaced or removed.</summary>
        private void ShowOverlay(BrowserObserverEvent kind, JsonNode geometryJson)
        {
            // Nothing is drawn without a geometry or when the map is not open in a map view.
            var mapView = GetMapView();
            if (geometryJson == null || mapView == null)
                return;
            // The geometry is parsed on the calling thread; only building the symbol and adding
            // the graphic run on the QueuedTask.
            var geometry = GeometryEngine.Instance.ImportFromJson(JsonImportFlags.JSONImportDefaults, geometryJson.ToJsonString());
            QueuedTask.Run(() =>
            {
                // All three styles are red: an 8-point circle for a point, a mostly transparent
                // fill (alpha 25) with a 1.5 outline for a polygon, and a 2-wide line for any
                // other geometry.
                var symbol = geometry switch
                {
                    MapPoint => SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.RedRGB, 8, SimpleMarkerStyle.Circle).MakeSymbolReference(),
                    Polygon => SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 25), SimpleFillStyle.Solid,
                        SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.RedRGB, 1.5)).MakeSymbolReference(),
                    _ => SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.RedRGB, 2).MakeSymbolReference(),
                };
                // The new graphic is added before the old one is disposed, so for a moment both
                // are shown rather than neither.
                var overlay = new MapOverlayGraphics { geometry = geometry, symbol = symbol, disposable = mapView.AddOverlay(geometry, symbol) };
                // The lock is shared with RemoveOverlay, because this part runs on the
                // QueuedTask's thread and not on the caller's.
                lock (_overlays)
                {
                    if (_overlays.TryGetValue(kind, out var old))
                        old.disposable?.Dispose();
                    _overlays[kind] = overlay;
                }
            });
        }

        private void RemoveOverlay(BrowserObserverEvent kind)
        {
            lock (_overlays)
            {
                // Removing a kind that has no graphic does nothing.
                if (_overlays.Remove(kind, out var overlay))
                    overlay.disposable?.Dispose();
            }
        }

        /// <summary>The map view zooms to the extent the viewer shows.</summary>
        private void ZoomMapTo(JsonNode extentJson)
        {
            var mapView = GetMapView();
            if (extentJson == null || mapView == null)
                return;
            var extent = GeometryEngine.Instance.ImportFromJson(JsonImportFlags.JSONImportDefaults, extentJson.ToJsonString());
            // ZoomTo runs on the QueuedTask, as map view calls in ArcGIS Pro require.
            QueuedTask.Run(() => mapView.ZoomTo(extent));
        }

        #endregion

        #region The view (WPF): only where it exists

        /// <summary>Loads the page from the add-in's Content folder once the view is ready.</summary>
        public void setBrowserIndexFile()
        {
            // Without a view there is nothing to navigate, and Initialized stays false, so
            // LoadPageIntoView can try again later.
            if (Content == null)
                return;
            NavigateView();
            // Set as soon as navigation starts, not when the page has finished loading.
            Initialized = true;
        }

        private void LoadPageIntoView()
        {
            // The page is loaded at most once per pane, and only when the view exists and its
            // WebView2 is ready.
            if (!Initialized && Content != null && ViewIsReady())
                setBrowserIndexFile();
        }

        public async Task<string> GetSceneFromBrowserAsJSON()
        {
            // Null when there is no view.
            return Content == null ? null : await ViewScene();
        }

        public System.Windows.Rect GetContentScreenBounds()
        {
            // Rect.Empty when there is no view.
            return Content == null ? System.Windows.Rect.Empty : ViewBounds();
        }

        private void ShowDevConsole()
        {
            if (Content != null)
                ViewShowDevConsole();
        }

        /// <summary>
        /// Each method below keeps its reference to a view or dock pane type in a method of its
        /// own, which is compiled only when first called; the callers above reach these methods
        /// only after checking for a view or a created dock pane.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetScreenShotClientSize(int width, int height)
        {
            (FrameworkApplication.DockPaneManager.Find("Cyvelio_ScreenShotDockPane") as ScreenShotDockPaneViewModel)?.setClientSize(width, height);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ViewIsReady() => (Content as ChromePaneView)?.WebViewIsReady == true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NavigateView()
        {
            var view = (ChromePaneView)Content;
            var globe = IgnoreStartupScene ? "true" : "false";
            // The viewer URL from the settings gets the escaped map name (empty when unknown) and
            // the globe flag as query parameters; for example, a globe viewer of a map named "Site
            // A" gets ?map=Site%20A&globe=true.
            view.webView.Source = new Uri($"{ApplicationSettingsViewModel.GetViewerURLFromSettings()}?map={Uri.EscapeDataString(GetMapName() ?? string.Empty)}&globe={globe}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task<string> ViewScene() => ((ChromePaneView)Content).GetSceneFromBrowserAsJSON();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private System.Windows.Rect ViewBounds() => ((ChromePaneView)Content).GetWebViewScreenBounds();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ViewShowDevConsole() => ((ChromePaneView)Content).ShowDevConsole();

        #endregion
    }
}
