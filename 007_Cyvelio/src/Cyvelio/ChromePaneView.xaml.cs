using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Extensions;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using QueryFilter = ArcGIS.Core.Data.QueryFilter;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for ChromePaneView.xaml
    /// </summary>
    public partial class ChromePaneView : System.Windows.Controls.UserControl
    {
        private VIEW_MODE _viewmode;
        bool _WebViewIsReady = false;
        private Task browserReadyTask;
        private JsonSerializerOptions _jsonSerializerOptions;

        /// <summary>
        /// The result is in screen pixels from PointToScreen, while the width and height are WPF
        /// device-independent units. The two differ whenever display scaling is not 100%.
        /// </summary>
        public Rect GetWebViewScreenBounds()
        {
            var topLeft = webView.PointToScreen(new Point(0, 0));

            return new Rect(
                topLeft.X,
                topLeft.Y,
                webView.ActualWidth,
                webView.ActualHeight
            );
        }

        /// <summary>
        /// https://github.com/esri/arcgis-pro-sdk-community-samples/tree/master/Map-Authoring/EmbeddingWebPageSample
        /// </summary>
        public ChromePaneView()
        {
            InitializeComponent();
            InitializeAsync();
            // These converters must be registered before the first Serialize call. Without them, a
            // NaN or infinite float or double in a result makes System.Text.Json throw, and the
            // message is never sent.
            this._jsonSerializerOptions = new JsonSerializerOptions();
            this._jsonSerializerOptions.Converters.Add(new InfiniteValueConverter<float>());
            this._jsonSerializerOptions.Converters.Add(new InfiniteValueConverter<double>());
        }

        private async void InitializeAsync()
        {
            // see https://github.com/esri/arcgis-pro-sdk-community-samples/issues/425 for info on setting user data folder
            // don't set it to be anything that doesn't have write permission such as 'C:\Program Files'
            CoreWebView2Environment webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.GetTempPath(), null);
            // browserReadyTask is assigned here, and PostWebMessageAsJson chains onto it. Until
            // this line runs the field is null, so a message sent before then has no task to wait
            // on.
            browserReadyTask = webView.EnsureCoreWebView2Async(webViewEnvironment);

            // Host objects, the virtual host mapping and the message handler all need
            // CoreWebView2, so none of them can be set up before this await completes.
            await browserReadyTask;

            // disable zooming and use default context menu
            // https://learn.microsoft.com/en-us/microsoft-edge/webview2/how-to/general-usage
            if (webView.CoreWebView2 != null)
            {
                CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                settings.IsZoomControlEnabled = false;
                settings.AreDefaultContextMenusEnabled = true;
                settings.AreBrowserAcceleratorKeysEnabled = true;
            }

            AddWebViewHostObjects();

            string addinlocation = GroundModelCore.AddinAssemblyLocation();
            string contentFolder = $"{addinlocation}\\Content";

            // Page content is served from the add-in's Content folder under the host name
            // CyvelioContent. Deny limits access to that host to documents that are themselves
            // loaded from it.
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping("CyvelioContent", contentFolder, CoreWebView2HostResourceAccessKind.Deny);
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

            // DataContext must already be a ChromePaneViewModel by the time this runs. If it is
            // not, this line throws a NullReferenceException.
            ChromePaneViewModel viewmodel = (this.DataContext as ChromePaneViewModel);
            ViewMode = viewmodel.ViewMode;

            viewmodel.AddDataEvent += OnDataAdded;
            viewmodel.AddDataSetsEvent += OnDataSetsAdded;
            viewmodel.WebAppEventSent += SendWebAppEvent;

            GroundModelModule.Current.UIEventHandlers += UIEventHandler;


            // Each view mode moves the ribbon to its own state. A 2D pane blocks the creation of
            // another 2D pane and marks 2D mode. A 3D pane blocks another viewer and clears 2D
            // mode.
            if (ViewMode == VIEW_MODE.VIEW_MODE_2D)
            {
                FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewer2DCanBeCreated");
                FrameworkApplication.State.Activate("PelriZa_state_chromeViewerMode2D");
            }

            if (ViewMode == VIEW_MODE.VIEW_MODE_3D)
            {
                FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewerCanBeCreated");
                FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewerMode2D");
            }

            // The ready flag is set only after host objects, handlers and UI state are in place,
            // so anything that checks WebViewIsReady sees a fully wired pane.
            _WebViewIsReady = true;

            // open browser html only if the mapview and the map already exist
            if (viewmodel.MapView != null && viewmodel.MapView.Map != null)
            {
                viewmodel.setBrowserIndexFile();
            }

            // The theme is pushed once after a fixed delay as a fallback. It is also sent when
            // CLIENT_READY arrives, so a page that loads late still gets the theme, and a page
            // that loads early may get it twice, which does no harm.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2000);
                SendThemeToJavaScript();
            });
        }

        private void AddWebViewHostObjects()
        {
            ILogger logger = GroundModelCore.Resolve<ILogger>();

            // send result of asynchrnous JS function using a web message with JS event RequestProResult
            //  see RequestFunctionAsync in bridgeclient.js
            // if there are custom data objects (not just a scalar like a string) in the result then everything must be serializable
            // to be serializable things generally cannot be recursive (contain themsevles)
            Action<string, object> proRequestCallback = (string requestId, object result) =>
            {
                Dictionary<string, object> arg = new Dictionary<string, object>();
                try
                {
                    arg["requestId"] = requestId;
                    arg["result"] = result;
                    string s = JsonSerializer.Serialize<Dictionary<string, object>>(ChromePaneView.CreateJSEventArgument(CyvelioWebAppMessageType.BRIDGE_REQUEST_DONE, arg), this._jsonSerializerOptions);
                    this.PostWebMessageAsJson(s);
                }
                catch (Exception erro)
                {
                    logger.LogError("Error in proRequestCallback: " + erro.Message);
                    // an exception is thrown if arg[result] contains values that are not simple types or string
                    // just return the exception error and no result so the javascript client can report something useful in the console
                    Dictionary<string, object> errorDictionary = ProBridgeBase.makeErrorDictionary($"{erro.Message}");
                    arg["requestId"] = requestId;
                    arg["result"] = errorDictionary;
                    string s = JsonSerializer.Serialize<Dictionary<string, object>>(ChromePaneView.CreateJSEventArgument(CyvelioWebAppMessageType.BRIDGE_REQUEST_DONE, arg), this._jsonSerializerOptions);
                    this.PostWebMessageAsJson(s);
                }
            };


            // These names become properties of chrome.webview.hostObjects in the page. The page
            // scripts look them up by exactly these strings, spelling included, so renaming one
            // here breaks its lookup in JavaScript.
            this.webView.CoreWebView2.AddHostObjectToScript("proAppBridge", new ProAppBridge(this));
            GroupLayerBridge groupLayerBridge = new GroupLayerBridge(this, proRequestCallback, logger);
            this.webView.CoreWebView2.AddHostObjectToScript("groupLayerBridge", groupLayerBridge);
            this.webView.CoreWebView2.AddHostObjectToScript("feaureLayerBridge", new FeatureLayerBridge(this, proRequestCallback, logger));
            this.webView.CoreWebView2.AddHostObjectToScript("feaureClassBridge", new FeatureClassBridge(this, proRequestCallback, logger));
            this.webView.CoreWebView2.AddHostObjectToScript("gdbBridge", new GdbBridge(this, proRequestCallback, logger));
            this.webView.CoreWebView2.AddHostObjectToScript("rasterLayerBridge", new RasterLayerBridge(this, proRequestCallback, logger));
            this.webView.CoreWebView2.AddHostObjectToScript("rasterDatasetBridge", new RasterDatasetBridge(this, proRequestCallback, logger));
            this.webView.CoreWebView2.AddHostObjectToScript("geometryServiceBridge", new GeometryServiceBridge(this, proRequestCallback, logger));
            this.webView.CoreWebView2.AddHostObjectToScript("proUtilBridge", new ProUtilBridge(this, proRequestCallback, logger));
        }

        public bool WebViewIsReady { get { return this._WebViewIsReady; } }

        public VIEW_MODE ViewMode
        {
            get { return this._viewmode; }
            set { this._viewmode = value; }
        }

        /// <summary>
        /// //https://learn.microsoft.com/en-us/microsoft-edge/webview2/how-to/communicate-btwn-web-native
        /// Use PostWebMessageAsJson to receive JSON message
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string message = args.WebMessageAsJson;
            try
            {
                // Messages with the CONSOLE_LOG or CLIENT_READY type are handled here and go no
                // further. Every other message, including one that is not valid JSON, falls
                // through to browserObserver.
                JsonDocument doc = JsonDocument.Parse(message);
                JsonElement root = doc.RootElement;

                // ── Console message interceptor ───────────────────────────────
                // Intercepts structured console output sent from consoleinterceptor.js.
                // Must be handled before PostWebMessageAsJson fires.
                if (root.TryGetProperty("type", out JsonElement typeElement))
                {
                    string? typeName = typeElement.GetString();
                    if (typeName == "CONSOLE_LOG")
                    {
                        if (root.TryGetProperty("value", out JsonElement valueEl))
                        {
                            valueEl.GetString();
                        }
                        return; // do not pass console messages to PostWebMessageAsJson
                    }

                    // negotiate the current theme when the javascript client is ready to receive
                    if (typeName == CyvelioWebAppMessageType.CLIENT_READY.ToString())
                    {
                        SendThemeToJavaScript();
                        return;
                    }
                }
                // ── End console interceptor ───────────────────────────────────
            }
            catch (Exception)
            {
                ;// ignore. probably means message is not json and can be sent to web view as such
            }

            (this.DataContext as ChromePaneViewModel).browserObserver.OnJsonMessageReceived(message);
        }

        /// <summary>
        /// Sends the current ArcGIS Pro application theme to the chrome view as
        /// a SET_THEME message so JS can apply the correct cesium-theme class.
        /// Mapping: Default → "light", Dark and HighContrast → "dark".
        /// </summary>
        private void SendThemeToJavaScript()
        {
            // FrameworkApplication state and the WebView2 must be touched on the UI thread. This
            // method is also called from the Task.Run delay above, which runs on a pool thread.
            GroundModelModule.RunOnUIThread(() =>
            {
                try
                {
                    // Both Dark and HighContrast map to "dark", and any other theme stays "light".
                    ApplicationTheme theme = FrameworkApplication.ApplicationTheme;
                    string themeName = "light";
                    if (theme == ApplicationTheme.Dark)
                    {
                        themeName = "dark";
                    }
                    else if (theme == ApplicationTheme.HighContrast)
                    {
                        themeName = "dark";
                    }

                    string json = System.Text.Json.JsonSerializer.Serialize(
                        new Dictionary<string, object>
                        {
                            ["type"] = CyvelioWebAppMessageType.SET_THEME.ToString(),
                            ["value"] = themeName
                        },
                        this._jsonSerializerOptions);

                    this.PostWebMessageAsJson(json);
                }
                catch (Exception)
                {
                    // Non-critical — JS defaults to light if this never arrives
                }
            });
        }

        // similar to CyvelioWebMessage but adds typemap disambiguation info.
        // used to set message field property in javascript. see bridgeclient.js and chromecomms.js
        // Serialized in PostWebMessageAsJson

        public void PostWebMessageAsJson(string s)
        {
            // Every outgoing message waits on browserReadyTask, so calls made before the WebView2
            // core exists are queued rather than lost. The continuation runs on a pool thread, so
            // the post is marshalled back to the UI thread, where CoreWebView2 has to be used.
            this.browserReadyTask.ContinueWith(t =>
            {
                GroundModelModule.RunOnUIThread(() =>
                {
                    this.webView.CoreWebView2.PostWebMessageAsJson(s); // use PostWebMessageAsJson to send JSON message. Can be received with window.chorevm.chrome.webview.addEventListener("message".
                });
            });
        }

        /// <summary>
        /// Sends a pro event defined by the CyvelioWebAppMessageType
        /// </summary>
        /// <param name="pro_event"></param>
        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event)
        {
            SendWebAppEvent(pro_event, new Dictionary<string, object>());
        }

        /// <summary>
        /// A message takes the form {"type": name, "value": args}. When args is empty the value key
        /// is left out entirely, because CreateJSEventArgument drops it.
        /// </summary>
        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event, Dictionary<string, object> args)
        {
            string s = System.Text.Json.JsonSerializer.Serialize<Dictionary<string, object>>(ChromePaneView.CreateJSEventArgument(pro_event, args), this._jsonSerializerOptions);
            PostWebMessageAsJson(s);
        }

        /// <summary>
        /// args in the form of {"type": ..., "value":...} where type must be string and value must be serializable
        /// </summary>
        /// <param name="pro_event"></param>
        /// <param name="args"></param>
        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event, JsonElement args)
        {
            string s = System.Text.Json.JsonSerializer.Serialize<Dictionary<string, object>>(ChromePaneView.CreateJSEventArgument(pro_event, args), this._jsonSerializerOptions);
            PostWebMessageAsJson(s);
        }

        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event, List<Dictionary<string, object>> args)
        {
            string s = System.Text.Json.JsonSerializer.Serialize<Dictionary<string, object>>(ChromePaneView.CreateJSEventArgument(pro_event, args), this._jsonSerializerOptions);
            PostWebMessageAsJson(s);
        }

        public void ZoomToScene()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.ZOOM_TO_SCENE);
        }

        public void ShowDevConsole()
        {
            this.webView.CoreWebView2.OpenDevToolsWindow();
        }

        // DisplayFeatures called when a pick gp-tool is executed from the javascript client. The arguments
        // are the selected features. Called DisplayFeatures instead of DisplayGeometry because the geometry
        // is always displayed and the features have attributes pointing back to selections in ArcGIS Pro
        // so only the oids need to be communicated.
        [CLSCompliant(false)]
        public void DisplayFeatures(BasicFeatureLayer layer, List<long> oids)
        {
        }

        public void AddDataFromUrl()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.ADD_DATA_FROM_URL_DIALOG);
        }

        public void ZScale(double zScale)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["zscale"] = zScale;
            SendWebAppEvent(CyvelioWebAppMessageType.SET_Z_SCALE, args);
        }

        public void SendBufferDistanceToBrowser(double bufferdistance)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["bufferdistance"] = bufferdistance;
            SendWebAppEvent(CyvelioWebAppMessageType.SET_BUFFER_DISTANCE, args);
        }

        public void EnableCrossSectionBuffer(bool enabled)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["enabled"] = enabled;
            SendWebAppEvent(CyvelioWebAppMessageType.ENABLE_CROSS_SECTION_BUFFER, args);
        }

        public void EnableScenicEffects(bool enabled)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["enabled"] = enabled;
            SendWebAppEvent(CyvelioWebAppMessageType.SET_SCENIC_EFFECTS, args);
        }

        public void EnableColorLegend(bool enabled)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["enabled"] = enabled;
            SendWebAppEvent(CyvelioWebAppMessageType.SHOW_COLOR_LEGEND, args);
        }

        /// <summary>
        /// send this to the web app. when processed by javascript client code the web app should respond in kind  with a message
        /// that tells the active state for each bwwwser window
        /// </summary>
        public void RequestActiveWindowState()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.REQ_ACTIVE_WINDOW);
        }

        public void RequestWindowCount()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.REQ_WINDOW_COUNT);
        }

        public void Bookmark()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.BOOKMARK);
        }
        public void ViewBookmarks()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.VIEW_BOOKMARKS);
        }

        public void DownloadBookmarks()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.DOWNLOAD_BOOKMARKS);
        }

        public void Measure()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.MEASURE);
        }

        public void View2D()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.VIEW_2D);
            FrameworkApplication.State.Activate("PelriZa_state_chromeViewerMode2D");
        }

        public void View3D()
        {
            SendWebAppEvent(CyvelioWebAppMessageType.VIEW_3D);
            FrameworkApplication.State.Deactivate("PelriZa_state_chromeViewerMode2D");
        }

        public void ViewLogsView() { SendWebAppEvent(CyvelioWebAppMessageType.VIEW_LOG_VIEW); }

        public void ViewWebTOC() { SendWebAppEvent(CyvelioWebAppMessageType.VIEW_TOC); }

        public void ViewSceneAxis() { SendWebAppEvent(CyvelioWebAppMessageType.VIEW_SCENE_AXIS); }

        public void WindowsSideBySide() { SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE); }

        public void WindowsSideBySideVertical() { SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE_VERTICAL); }

        public void WindowsTile() { SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_TILE); }
        
        public void FlipAxis2D() { SendWebAppEvent(CyvelioWebAppMessageType.FLIP_AXIS_2D); }
        
        public void ClearView() { SendWebAppEvent(CyvelioWebAppMessageType.CLEAR_VIEW); }

        /// <summary>
        /// Capture the scene from the browser side and return it serialized as JSON
        /// </summary>
        public async Task<string> GetSceneFromBrowserAsJSON()
        {
            if (this.webView == null) { return null; }
            CoreWebView2? cv = this.webView.CoreWebView2;
            if (cv == null) { return null; }
            string exportCmd = $"Cyvelio.exportSceneToPro ()";
            return await cv.ExecuteScriptAsync(exportCmd);
        }

        public string GetBrowserSceneFromSettings()
        {
            return (this.DataContext as ChromePaneViewModel).GetBrowserSceneFromSettings();
        }


        public SpatialReference GetMapSpatialReference()
        {
            return (this.DataContext as ChromePaneViewModel).getMapSpatialReference();
        }

        public void SetBrowserScene(string scene)
        {
            // The JsonDocument is disposed when this method returns, but the JsonElement must
            // still be readable while it is serialized. That works only because SendWebAppEvent
            // serializes synchronously before the method exits. Only the resulting string is
            // posted later.
            using var doc = JsonDocument.Parse(scene);
            JsonElement root = doc.RootElement;
            // Use root, then doc disposes at end of scope
            this.SendWebAppEvent(CyvelioWebAppMessageType.SET_SCENE, root);
        }

        /// <summary>
        /// The handler unsubscribes itself on PLUGIN_UNLOAD, so the module event stops holding a
        /// reference to this pane.
        /// </summary>
        public async void UIEventHandler(object sender, EventArgs args)
        {
            GroundModelModule.UIEventArgs uiargs = (args as GroundModelModule.UIEventArgs);
            if (uiargs.EventType == GroundModelModule.UIEvent.PLUGIN_UNLOAD)
            {
                GroundModelModule.Current.UIEventHandlers -= UIEventHandler;
            }

            else if (uiargs.EventType == GroundModelModule.UIEvent.REQ_SCENE_EXPORT)
            {
                // request scene from the browser
                string exportCmd = $"Cyvelio.exportSceneToPro ()";
                string x = await webView.CoreWebView2.ExecuteScriptAsync(exportCmd);
            }
        }

        public void OnTOCObserverUpdated(object sender, EventArgs e)
        {
        }

        public void ExecuteJavaScriptAsync(string script)
        {
            this.webView.CoreWebView2.ExecuteScriptAsync(script);
        }

        public void OnDataSetsAdded(List<DataServiceInfo> datainfo)
        {
            // convert list of DataServiceInfo to the arg of the JavaScript event AddDataSetsFromUrl
            List<Dictionary<string, object>> s = datainfo.Select(di =>
            {
                return CreateJSDictionaryFromDataService(di);
            }).ToList();

            SendWebAppEvent(CyvelioWebAppMessageType.ADD_DATA_SETS_FROM_URL, s);
        }

        public void OnDataAdded(DataServiceInfo datainfo)
        {
            Dictionary<string, object> s = CreateJSDictionaryFromDataService(datainfo);
            SendWebAppEvent(CyvelioWebAppMessageType.ADD_DATA_FROM_URL, s);
        }

        // Send message to javascript client that the data value has changed. 
        // the message looks a lot like the ADD_DATA_FROM_URL message except that the message type is EditableDataChanged
        public void OnLayerModified(DataServiceInfo datainfo)
        {
            Dictionary<string, object> s = CreateJSDictionaryFromDataService(datainfo);
            SendWebAppEvent(CyvelioWebAppMessageType.ROW_CHANGED, s);
        }

        // CyvelioWebAppMessageType is an enumeration that maps onto a string that is the name of a typescript message. This message is intercepted
        // by our typescript client which interprets the message value according to a hardcoded typemap profile.
        public static Dictionary<string, object> CreateJSEventArgument(CyvelioWebAppMessageType eventType, Dictionary<string, object> args)
        {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            retval["type"] = eventType.ToString();
            // When the argument dictionary is empty, the message carries only a type and no value.
            if (args.Count > 0) { retval["value"] = args; }
            return retval;
        }

        public static Dictionary<string, object> CreateJSEventArgument(CyvelioWebAppMessageType eventType, List<Dictionary<string, object>> args)
        {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            retval["type"] = eventType.ToString();
            if (args.Count > 0) { retval["value"] = args; }
            return retval;
        }

        /// <summary>
        /// A JsonElement value is always included, even when it is empty or undefined.
        /// </summary>
        public static Dictionary<string, object> CreateJSEventArgument(CyvelioWebAppMessageType eventType, JsonElement args)
        {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            retval["type"] = eventType.ToString();
            JsonSerializer.Serialize(args);
            retval["value"] = args;
            return retval;
        }

        /// <summary>
        /// Every message type that isn't handled here returns an empty dictionary. SendWebAppEvent
        /// then sends the message with no value key at all.
        /// </summary>
        public static Dictionary<string, object> CreateJSDictionaryFromDataService(DataServiceInfo datainfo)
        {
            // All of these layer types take the same layer-message shape: a url, selection and
            // display flags, and an arcGISProps block that identifies the layer inside the map.
            if (datainfo.type == DataServiceType.FEATURELAYER || datainfo.type == DataServiceType.REMOTELAYER ||
                datainfo.type == DataServiceType.RASTERLAYER ||
                datainfo.type == DataServiceType.GROUPLAYER ||
                datainfo.type == DataServiceType.MAPSERVICE)
            {
                string cimpath = datainfo.LayerCIMPath;

                // this is processed by Cyvelio.stripCIMURL
                string stripped = DataServiceInfo.StripCIMPATH(cimpath);

                // the oids of fields to be selected
                List<long> oids = datainfo.ids;

                String[] splits = DataServiceInfo.SplitCIMURL(cimpath).ToArray();
                // splits[0] assumes SplitCIMURL always returns at least one element. An empty
                // array would throw here.
                string cimserverpath_noLayers = splits[0];

                Dictionary<string, object> jsargs = new Dictionary<string, object>();

                string proUrl = datainfo.ProUrl;

                jsargs["url"] = proUrl; // string added to pro by Cyvelio
                jsargs["objectIds"] = oids; // the oids of records to be selected in Cyvelio
                jsargs["selected"] = datainfo.selected; // the oids of records to be selected in Cyvelio
                jsargs["display"] = datainfo.display;
                jsargs["displayOids"] = datainfo.displayOids;
                jsargs["viewmode"] = datainfo.ViewMode.ToString();
                jsargs["domainLayerType"] = datainfo.DomainType.ToString();
                Dictionary<string, object> arcgisprops = new Dictionary<string, object>();
                arcgisprops["map"] = datainfo.MapName; // name of the ArcGIS Pro map
                arcgisprops["id"] = stripped;
                arcgisprops["title"] = datainfo.LayerName; // layer name. show this instead of the one that comes via the feature service
                if (datainfo.ParentLayerName != null) { arcgisprops["parentLayerName"] = datainfo.ParentLayerName; }//p is the parent layer name
                if (datainfo.ParentLayerCIMPath != null)
                {
                    string parentSrtipped = DataServiceInfo.StripCIMPATH(datainfo.ParentLayerCIMPath);
                    arcgisprops["parentId"] = parentSrtipped;
                }
                // When the data has a service URL, that URL replaces the ProUrl as "url". The
                // ProUrl is then kept under arcGISProps.proUrl, and the token goes along with it.
                if (datainfo.ServiceURL != null)
                {
                    // This line dereferences ProUrl, so ProUrl must not be null whenever
                    // ServiceURL is set.
                    string proUrl2 = datainfo.ProUrl.ToString();
                    Uri ServiceUrl = datainfo.ServiceURL;
                    jsargs["url"] = ServiceUrl.ToString();

                    arcgisprops["proUrl"] = proUrl2;
                    string token = datainfo.token;
                    jsargs["token"] = token;
                }

                jsargs["arcGISProps"] = arcgisprops;

                return jsargs;
            }
            else if (datainfo.type == DataServiceType.RASTERDATASET)
            {
                string catalog = datainfo.CatalogPath;
                string proUrl = datainfo.ProUrl;

                string url = string.Format("file:///{0}", catalog);
                // new Uri throws a UriFormatException if the catalog path cannot form a valid file
                // URI, and that aborts the whole message.
                Uri myURL = new Uri(url);

                Dictionary<string, object> jsargs = new Dictionary<string, object>();
                jsargs["url"] = proUrl;
                return jsargs;
            }

            else if (datainfo.type == DataServiceType.FEATURECLASS)
            {
                string InMemFCURI = datainfo.ProUrl;
                List<long> oids = datainfo.ids;

                Dictionary<string, object> jsargs = new Dictionary<string, object>();
                jsargs["url"] = InMemFCURI;
                jsargs["selected"] = datainfo.selected;
                jsargs["display"] = datainfo.display;
                jsargs["viewmode"] = datainfo.ViewMode.ToString();
                jsargs["objectIds"] = oids;
                return jsargs;
            }
            else if (datainfo.type == DataServiceType.SHAPEFILE)
            {
                string InMemFCURI = datainfo.ProUrl;

                Dictionary<string, object> jsargs = new Dictionary<string, object>();
                jsargs["url"] = InMemFCURI;
                jsargs["selected"] = datainfo.selected;
                jsargs["display"] = datainfo.display;
                jsargs["viewmode"] = datainfo.ViewMode.ToString();
                return jsargs;
            }
            else
            {
                return new Dictionary<string, object>();
            }
        }
    }

    /// <summary>
    /// previous is null when there was no earlier current pane, going by the field's use as an
    /// optional value.
    /// </summary>
    class CurrentChromeChangedEventArgs : EventArgs
    {
        public ChromePaneViewModel previous;
        public ChromePaneViewModel newCurrent;

        public CurrentChromeChangedEventArgs() : base()
        {
        }
    }
}
