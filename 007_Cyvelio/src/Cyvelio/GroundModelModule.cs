/*
 * Hosts the ArcGIS Pro add-in module, which builds the dependency container, starts
 * GroundModelCore and ties Pro's pane, map, layer and project events to the browser panes
 * (ChromePaneViewModel) that show each map. It keeps one licensing path per session, either a JWT
 * manager or a Duke ENT manager chosen from user settings. Both managers report through
 * OnEntLicenseStateChanged into SetLicenseConsumedState, which switches the ribbon state,
 * extension state, button text and TOC view. Project settings and dataset metadata are read in
 * OnReadSettingsAsync and written in OnWriteSettingsAsync, with flags that are reset on project
 * close so that a project with no stored settings starts with empty metadata. Static helpers
 * resolve portal tokens for service URLs and turn Pro layers into DataServiceInfo records on the
 * QueuedTask thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Autofac;
using Autofac.Core;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Events;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Events;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping.Events;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.Geometry;
using Cyvelio.Metadata;
using Cyvelio.GroundModel.Core;
using Cyvelio.GroundModel.Core.Services;
using Cyvelio.Licensing;
using Cyvelio.Licensing.CyvelioJwt;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Cyvelio
{
    // ============================================================================
    // ArcGIS Pro Add-In Module
    //
    // This is the main entry point for the PelriZa Add-In in ArcGIS Pro.
    //
    // For additional information see Chapter 17 of the book "The ArcGIS Pro SDK for C#
    // Add-in Development" and search for "Initializing Your Add-In with a Module".
    //
    // For documentation on the ArcGIS Pro SDK see the Esri Pro Sdk Guide at
    // https://github.com/Esri/arcgis-pro-sdk/wiki
    //
    // ============================================================================

    // ============================================================================
    // GroundModelModule — ArcGIS Pro Add-In Entry Point
    //
    // The Module class is the root of the add-in. ArcGIS Pro instantiates it once at
    // startup and keeps it alive for the session.
    //
    // Startup sequence (Initialize → …):
    //   1. Set up Autofac DI container (registers the IMetadataExtractor implementations
    //      and the MetadataService singleton).
    //   2. Register the native DLL import resolver for OpenCvSharpExtern.
    //   3. Disable the extension (enabled only once a license is granted).
    //   4. Configure the ILogger pipeline with the DockPaneLoggerProvider, so log
    //      output flows into the dockable log pane at runtime.
    //   5. Start GroundModelCore and forward Core log events to the ArcGIS logger.
    //   6. Log the installed add-in version; warn if incompatible with current Pro version.
    //   7. Subscribe to pane, layer, map and project events.
    //   8. Create the JWT or Duke ENT license manager and restore the license state.
    //
    // Shutdown (Uninitialize):
    //   - Releases Duke ENT license seats.
    //   - Calls GroundModelCore.Uninitialize().
    //
    // GroundModelModule.Current — process-wide static reference to this instance.
    // ============================================================================
    public class GroundModelModule : ArcGIS.Desktop.Framework.Contracts.Module, IExtensionConfig
    {
        /// <summary>
        /// Settings object for the open project; OnReadSettingsAsync replaces it and
        /// OnWriteSettingsAsync fills its Scenes before serializing it, so any code holding the old
        /// reference sees stale data after a read.
        /// </summary>
        private ProjectSettingsData_3 _projectSettingsData = new ProjectSettingsData_3();

        public ProjectSettingsData_3 projectSettingsData
        {
            get { return _projectSettingsData; }
            set { _projectSettingsData = value; }
        }

        // Cached dataset metadata, persisted with the project settings.
        private Dictionary<DatasetKey, DatasetMetadata> _metadataCache = new();

        public GroundModelModule()
        {
        }

        private static string productName = "Ground Model";
        public static Autofac.IContainer Container { get; private set; } = null!;

        /// <summary>
        /// Builds a settings key unique to the open project file: the project URI is made into a
        /// full, lower-cased local path, hashed with SHA-256 and hex-encoded. For
        /// "Cyvelio.Metadata" the result is "Cyvelio.Metadata::" plus 64 uppercase hex characters
        /// (32 hash bytes). The same project path always gives the same key, so read and write
        /// agree, while lower-casing makes paths that differ only in letter case share one key.
        /// </summary>
        private static string GetProjectScopedKey(string baseKey)
        {
            var projectPath = ArcGIS.Desktop.Core.Project.Current?.URI ?? string.Empty;
            var normalized = Path.GetFullPath(new Uri(projectPath).LocalPath).ToLowerInvariant();
            using var sha256 = SHA256.Create();
            var hash = Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(normalized)));
            return baseKey + "::" + hash;
        }

        /// <summary>
        /// Restores the dataset metadata cache from the project-scoped key. The cache and the
        /// metadata service are both emptied first, so a missing entry, an empty string, a JSON
        /// error or a null result all leave the project with no metadata instead of entries from a
        /// previously open project.
        /// </summary>
        protected Task ReadMeatadataSettingsAsync(
            ModuleSettingsReader settings)
        {
            _metadataCache.Clear();

            var metadataService = Container.Resolve<IMetadataService>();
            metadataService.Clear();

            var serialized = settings.Get(GetProjectScopedKey("Cyvelio.Metadata")) as string;

            if (serialized == null || string.IsNullOrEmpty(serialized))
            {
                return Task.CompletedTask;
            }

            // The polymorphic resolver must match the one used in WriteMeatadataSettingsAsync, or
            // derived DatasetMetadata types written there cannot be read back here.
            var options = new JsonSerializerOptions
            {
                TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers = { JsonMetadataExtensions.PolymorphicTypeResolver },
                }
            };

            Dictionary<string, DatasetMetadata>? rawDict = null;
            try
            {
                // A deserialization failure is swallowed and the method returns with the emptied
                // cache; nothing is logged or shown to the user.
                rawDict = JsonSerializer.Deserialize<Dictionary<string, DatasetMetadata>>(
                    serialized, options
                );
            }
            catch (Exception)
            {
                return Task.CompletedTask;
            }

            if (rawDict == null)
            {
                return Task.CompletedTask;
            }

            // Convert string keys to DatasetKey
            var converted = new Dictionary<DatasetKey, DatasetMetadata>();
            // JSON object keys are strings, so each key is turned back into a DatasetKey; a
            // duplicate key cannot occur here because the source dictionary already had unique
            // strings.
            foreach (var kv in rawDict)
            {
                converted[new DatasetKey(kv.Key)] = kv.Value;
            }
            _metadataCache = converted;

            // Load runs only after the restored dictionary has replaced the cache, and it is
            // skipped on every early return above.
            metadataService.Load();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Serializes the metadata cache under the project-scoped key, keyed by each DatasetKey's
        /// LayerUri.
        /// </summary>
        protected Task WriteMeatadataSettingsAsync(
            ModuleSettingsWriter settings)
        {
            // Always write, even if cache is empty — prevents stale metadata
            // from persisting across project save/open cycles.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers = { JsonMetadataExtensions.PolymorphicTypeResolver },
                }
            };
            var stringDict = new Dictionary<string, DatasetMetadata>();
            foreach (var kv in _metadataCache)
            {
                // A DatasetKey whose LayerUri is null is stored under the empty string; if two
                // keys both have null LayerUri, the later one in enumeration order overwrites the
                // earlier, and on reading back the entry is keyed by new DatasetKey("").
                stringDict[kv.Key.LayerUri ?? ""] = kv.Value;
            }
            var serialized = JsonSerializer.Serialize(
                stringDict, options
            );
            // The key depends on Project.Current at write time, so writing while a different
            // project is current stores the metadata under that project's hash.
            var key = GetProjectScopedKey("Cyvelio.Metadata");
            settings.Add(key, serialized);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forces an update of the metadata dictionary.  Intended for unit testing.
        /// </summary>
        public void UpdateMetadata(
            Dictionary<DatasetKey, DatasetMetadata> map)
        {
            // The caller's dictionary becomes the cache itself, not a copy, so later changes to it
            // by the caller show up here and are persisted on the next project save.
            _metadataCache = map;
        }

        /// <summary>
        /// Accessor for the metadata dictionary.  Intended for unit testing.
        /// </summary>
        /// <returns>Cached metadata dictionary.</returns>
        public Dictionary<DatasetKey, DatasetMetadata> GetMetadata()
        {
            return _metadataCache;
        }

        /// <summary>
        /// Backing field for Current, filled lazily on first access.
        /// </summary>
        static GroundModelModule _this = null;


        public delegate void AddData(DataServiceInfo datainfo);
        /// <summary>
        /// Raised by HandleToolbarAddDataEvents with one DataServiceInfo per supported catalog
        /// item.
        /// </summary>
        public event AddData AddDataEvent;

        public delegate void AddDataSets(List<DataServiceInfo> datainfo);

        public delegate void LicenseStateChanged(bool consumed);
        /// <summary>
        /// Raised at the end of SetLicenseConsumedState with the new licensed flag, after ribbon
        /// state, extension state and the TOC view have been updated.
        /// </summary>
        public event LicenseStateChanged LicenseStateEvent;

        /// <summary>
        /// Raised from OnPaneClosing with a UIEventArgs of type VIEW_CLOSING, before the module
        /// does its own cleanup for the closing pane.
        /// </summary>
        public event EventHandler UIEventHandlers;
        /// <summary>
        /// Receives every ToolBarEventArgs passed to HandleToolbarEvents, including those built by
        /// DisplayFeatures and SetCrossSectionGeometry.
        /// </summary>
        public event EventHandler ToolbarEventHandlers;

        public enum UIEvent
        {
            VIEW_CLOSING = 0,
            REQ_SCENE_EXPORT = 1,
            PLUGIN_UNLOAD = 2,
        }

        public class UIEventArgs : EventArgs
        {
            public UIEvent EventType;
            public ArcGIS.Desktop.Framework.Contracts.Pane pane;
        }

        /// <summary>
        /// InstanceID of the pane last seen in OnPaneClosing; OnActivePaneChanged compares against
        /// it so a browser pane that is being closed is not made current again when Pro activates
        /// it during the close.
        /// </summary>
        private uint closingInstanceId;

        /// <summary>
        /// Static so the state is shared across instances; EnableExtension writes it and the State
        /// getter reads it.
        /// </summary>
        private static ExtensionState _extensionState = ExtensionState.Disabled;
        /// <summary>
        /// Item names requested in each Duke ENT checkout by LoginAndCheckoutEntAsync.
        /// </summary>
        private static List<string> Duke10LicensedItem = new List<string>()
            {
                "GroundModelStandard"
            };

        private ILogger logger;
        /// <summary>
        /// Only one of the two license managers is created in Initialize, depending on the
        /// UseCyvelioJwt setting; most license methods below test jwtLicenseManager to decide which
        /// path applies.
        /// </summary>
        private DukeEntLicenseManager? dukeEntLicenseManger;
        private CyvelioJwtLicenseManager? jwtLicenseManager;
        /// <summary>
        /// Set when Pro delivers stored settings for the project, cleared on project close;
        /// OnProjectOpened uses it to tell a project with saved metadata from one without.
        /// </summary>
        private bool _settingsReadForCurrentProject;
        /// <summary>
        /// Set when stored settings come from a newer settings version; while true,
        /// OnWriteSettingsAsync writes nothing so the newer data in the project is left untouched.
        /// </summary>
        private bool _settingsRefusedForCurrentProject;


        /// <summary>
        /// Signs in and then checks out the Duke ENT items, stopping at the first failed step and
        /// showing a message box for it. The ribbon is not updated here; that happens when the
        /// manager raises LicenseStateChanged, which Initialize routes to OnEntLicenseStateChanged.
        /// </summary>
        private async Task LoginAndCheckoutEntAsync()
        {
            if (dukeEntLicenseManger == null)
            {
                logger.LogWarning("License: LoginAndCheckoutEntAsync called but manager is null (JWT mode?)");
                return;
            }

            if (!await dukeEntLicenseManger.LoginAsync())
            {
                MessageBox.Show("Sign-in failed. Check the log for details.", "Cyvelio License");
                return;
            }

            if (!await dukeEntLicenseManger.CheckoutLicensesAsync(Duke10LicensedItem))
            {
                // The manager's last checkout error is shown when present; a null or whitespace
                // error falls back to the generic message.
                var err = dukeEntLicenseManger.LastCheckoutError;
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(err)
                        ? "License checkout failed. Check the log for details."
                        : $"License checkout failed: {err}",
                    "Cyvelio License");
            }
        }

        /// <summary>
        /// Shared handler for both managers' LicenseStateChanged events; granted is passed straight
        /// through as the consumed state.
        /// </summary>
        private void OnEntLicenseStateChanged(object? sender, bool granted)
        {
            // Marshal to the UI thread — Deactivate/Activate need to run after any
            // ribbon re-render (e.g., from a modal dialog's LostFocus) has completed.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                SetLicenseConsumedState(granted);
            });
        }

        /// <summary>
        /// Shows a status dialog built from the active manager's name properties: in JWT mode the
        /// client name plus the expiry text, or a no-token message when the name is null; otherwise
        /// the Duke ENT given name or "Not signed in".
        /// </summary>
        internal void CheckLicenseServerHeartBeat()
        {
            string message;
            if (jwtLicenseManager != null)
            {
                var name = jwtLicenseManager.ClientName;
                message = name != null
                    ? $"JWT licensed: {name}. {LicenseExpiryDateMessage()}"
                    : "JWT mode — no valid token";
            }
            else
            {
                var name = dukeEntLicenseManger?.GivenName;
                message = name != null ? $"Signed in as {name}" : "Not signed in";
            }
            MessageBox.Show(message, "License Status");
        }

        /// <summary>
        /// Ribbon handler for releasing the license; in JWT mode it only tells the user where the
        /// license is managed, otherwise it starts a logout without awaiting it.
        /// </summary>
        internal void ReleaseLicenseButtonClicked()
        {
            if (jwtLicenseManager != null)
            {
                MessageBox.Show("JWT mode is active. Manage the license via Options → PelriZa.", "Cyvelio License");
                return;
            }
            dukeEntLicenseManger?.LogoutAsync();
        }

        /// <summary>
        /// Non-UI release used by internal callers: no message in JWT mode, and the Duke ENT
        /// release task is started without being awaited, so its failures are not observed here.
        /// </summary>
        internal void ReleaseLicense()
        {
            // Internal call — do not manipulate UI ribbon state.
            if (jwtLicenseManager != null)
            {
                return;
            }
#pragma warning disable CS4014
            dukeEntLicenseManger?.ReleaseLicensesAsync();
#pragma warning restore CS4014
        }

        /// <summary>
        /// Ribbon handler for taking a license; the sign-in and checkout run without being awaited,
        /// and their outcome reaches the UI through the message boxes and the license state event.
        /// </summary>
        internal void ConsumeLicense()
        {
            if (jwtLicenseManager != null)
            {
                MessageBox.Show("JWT mode is active. Manage the license via Options → PelriZa.", "Cyvelio License");
                return;
            }
#pragma warning disable CS4014
            LoginAndCheckoutEntAsync();
#pragma warning restore CS4014
        }

        /// <summary>
        /// Turns browser ribbon states on for the browser pane bound to the active map, or clears
        /// them when there is no active map view, no map, or no browser pane for that map.
        /// </summary>
        private void UpdateBrowserState()
        {
            if (MapView.Active is not null)
            {
                var map = MapView.Active.Map;
                if (map is not null)
                {
                    var chromeModel = FindChromeViewModelForMap(map.URI);
                    if (chromeModel is not null)
                    {
                        chromeModel.ActivateBrowserStates();
                        return;
                    }
                }
            }
            ChromePaneViewModel.DeactivateBrowserStates();
        }

        private void SetLicenseConsumedState(bool consumed)
        {
            // Always deactivate first to clear any stale ribbon state.
            // Some Pro interactions (modal dialogs, etc.) can re-render the
            // ribbon and re-apply the removed state. Doing Deactivate → Activate
            // in a single call ensures a clean visual transition each time.
            ChromePaneViewModel.DeactivateBrowserStates();

            if (consumed)
            {

                // The licensed state is activated before EnableExtension because the State setter
                // rejects Enabled unless this state is present.
                FrameworkApplication.State.Activate("pelriza_module_licensed");
                EnableExtension(true);

                var button = FrameworkApplication.GetPlugInWrapper(
                    "Cyvelio_ConsumeLicenseButton", showErrorIfNotFound: true);
                // Caption falls back from the Duke ENT given name to the JWT client name to an
                // empty string.
                button.Caption = dukeEntLicenseManger?.GivenName
                    ?? jwtLicenseManager?.ClientName
                    ?? string.Empty;
                button.Tooltip = LicenseExpiryDateMessage();
                // Browser states are only restored on the licensed path; the unlicensed path keeps
                // them cleared from the first step.
                UpdateBrowserState();
            }
            else
            {
                FrameworkApplication.State.Deactivate(
                    "pelriza_module_licensed");
                EnableExtension(false);

                var button = FrameworkApplication.GetPlugInWrapper(
                    "Cyvelio_ConsumeLicenseButton", showErrorIfNotFound: true);
                button.Caption = "Sign-in";
                button.Tooltip = "Click to sign in and consume license";
            }

            // The TOC view is only touched if it has already been created, so a license change
            // does not create it.
            if (TOCViewModel.HasBeenCreated)
            {
                TOCViewModel.GetTOCViewModel().SetViewEnabled(consumed);
            }

            // Subscribers are told last, once the ribbon and extension state already reflect the
            // new license state.
            LicenseStateEvent?.Invoke(consumed);
        }

        /// <summary>
        /// Takes the Duke ENT expiry if present, else the JWT expiry, and formats it as a short
        /// date in local time; returns an empty string when neither manager reports an expiry.
        /// </summary>
        private string LicenseExpiryDateMessage()
        {
            DateTimeOffset? expiry = dukeEntLicenseManger?.LicenseExpiry ?? jwtLicenseManager?.LicenseExpiry;
            return expiry is { } date ? $"License expires on {date.LocalDateTime.ToShortDateString()}" : string.Empty;
        }

        /// <summary>
        /// Writes the static backing field directly, so the licence check in the State setter does
        /// not apply here; callers are responsible for having the licensed state set when enabling.
        /// </summary>
        private void EnableExtension(bool enable)
        {
            if (enable)
            {
                _extensionState = ExtensionState.Enabled;
                Message = "Extension enabled";
                State = ExtensionState.Enabled;
            }
            else
            {
                _extensionState = ExtensionState.Disabled;
                Message = "Extension disabled";
                State = ExtensionState.Disabled;
            }
        }

        /// <summary>
        /// Turns a catalog item into a DataServiceInfo by its Type string: "Raster Dataset" becomes
        /// RASTERDATASET with the catalog path, "File Geodatabase Feature Class" becomes
        /// FEATURECLASS with both catalog and physical paths, and any other type is ignored without
        /// raising AddDataEvent.
        /// </summary>
        public void HandleToolbarAddDataEvents(ArcGIS.Desktop.Core.Item item)
        {
            var itemType = item.Type;
            var itemPath = item.Path;
            var itemPhysicalPath = item.PhysicalPath;


            if (itemType == "Raster Dataset")
            {

                var datainfo = new DataServiceInfo
                {
                    CatalogPath = itemPath,
                    type = DataServiceType.RASTERDATASET
                };


                AddDataEvent(datainfo);



            }
            else if (itemType == "File Geodatabase Feature Class")
            {

                var datainfo = new DataServiceInfo
                {
                    CatalogPath = itemPath,
                    type = DataServiceType.FEATURECLASS,
                    PhysicalPath = itemPhysicalPath
                };

                AddDataEvent(datainfo);
            }

        }

        /// <summary>
        /// Reads and writes the text of the current buffer spin box view model; the setter does
        /// nothing when no such view model exists.
        /// </summary>
        public string BufferDistance
        {
            get { return BufferSpinBoxViewModel.current.Text; }
            set
            {
                if (BufferSpinBoxViewModel.current != null)
                {
                    BufferSpinBoxViewModel.current.Text = value;
                }
            }
        }



        /// <summary>
        /// Event handler for ToolBar and Button Events destined for UI components
        /// 
        /// Additional action events should be added to ToolBarEvent class
        /// </summary>
        /// <param name="sender"> Class sending the event</param>
        /// <param name="args"> object containing event details</param>
        public void HandleToolbarEvents(object sender, EventArgs args)
        {
            // args must be a ToolBarEventArgs. For SET_BUFFER_DISTANCE the browser pane of the
            // active map gets the new buffer text before other subscribers are told; VIEW_TOC
            // shows the TOC after they are told.
            var toolArgs = args as ToolBarEventArgs;
            var eventType = toolArgs.EventType;
            if (eventType == ToolBarEvent.SET_BUFFER_DISTANCE)
            {
                var activeMap = MapView.Active.Map;
                var model = FindChromeViewModelForMap(activeMap.URI);
                if (model is not null)
                {
                    model.BufferText = toolArgs.BufferDistance.ToString();
                }
            }
            // Every event, whatever its type, is forwarded to ToolbarEventHandlers.
            ToolbarEventHandlers?.Invoke(this, args);

            if (eventType == ToolBarEvent.VIEW_TOC)
            {
                TOCViewModel.Show();
            }

        }
        /// <summary>
        /// Looked up by the module ID "PelriZa_Module" once and cached in _this for the rest of the
        /// session.
        /// </summary>
        public static GroundModelModule Current
        {
            get
            {
                // The single instance of this add-in.
                return _this ?? (_this = (GroundModelModule)FrameworkApplication.FindModule("PelriZa_Module"));
            }
        }
        /// <summary>
        /// Empty virtual hooks for subclasses; none of these three are subscribed in
        /// SubscribeToEvents.
        /// </summary>
        protected internal virtual void OnProjectItemsChanged(ProjectItemsChangedEventArgs args)
        {
        }

        [CLSCompliant(false)]
        protected internal virtual void OnTOCSelectionChangedEvent(MapViewEventArgs obj)
        {
        }

        protected internal virtual void OnActivePaneChanging(PaneEventArgs handler)
        {
        }

        /// <summary>
        /// Keeps the current browser pane and its ribbon states in step with the pane Pro
        /// activates. Two cases: a map pane selects the browser pane bound to its map, and a
        /// browser pane activated directly becomes current itself.
        /// </summary>
        protected internal virtual void OnActivePaneChanged(PaneEventArgs handler)
        {
            if (handler.IncomingPane != null)
            {
                // see if we are checking a new map view, but not the dock pane
                if (handler.IncomingPane.ID == "esri_mapping_mapPane")
                {
                    var chromeModel = FindChromeViewModelForMap(handler.IncomingPane.ContentID);
                    if (chromeModel is not null)
                    {
                        // If the matching browser pane is the one just seen closing, its states
                        // are cleared and no pane is current, so the closing pane is not
                        // re-activated.
                        if (chromeModel.InstanceID == closingInstanceId)
                        {
                            ChromePaneViewModel.DeactivateBrowserStates();
                            ChromePaneViewModel.CurrentChromeViewer = null;
                        }
                        else
                        {
                            chromeModel.ActivateBrowserStates();
                            // Activate is called only when the current viewer actually changes, so
                            // switching back to the same map does not re-activate its browser.
                            if (ChromePaneViewModel.CurrentChromeViewer != chromeModel)
                            {
                                ChromePaneViewModel.CurrentChromeViewer = chromeModel;
                                chromeModel.Activate();
                            }
                        }
                    }
                    else
                    {
                        ChromePaneViewModel.DeactivateBrowserStates();
                    }
                }
            }
            // A browser pane activated directly has its states turned on and becomes current only
            // when it differs from the current viewer.
            if (handler.IncomingPane != null)
            {
                // see if the incoming pane is a ground model browser pane
                if (handler.IncomingPane.ID == "PelriZa_UI_ChromePane")
                {
                    var chromeModel = handler.IncomingPane as ChromePaneViewModel;
                    if (ChromePaneViewModel.CurrentChromeViewer != chromeModel)
                    {
                        chromeModel.ActivateBrowserStates();
                        ChromePaneViewModel.CurrentChromeViewer = chromeModel;
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes all module-level Pro event handlers; Initialize calls it once, after the
        /// container, core and logging are ready, because the handlers use them.
        /// </summary>
        private void SubscribeToEvents()
        {

            ActivePaneChangedEvent.Subscribe(OnActivePaneChanged);
            LayersAddedEvent.Subscribe(OnLayersAdded);
            LayersRemovedEvent.Subscribe(OnLayersRemoved);
            LayersMovedEvent.Subscribe(OnLayersMoved);
            MapPropertyChangedEvent.Subscribe(OnMapPropertyChanged);
            MapMemberPropertiesChangedEvent.Subscribe(OnMapMemberPropertiesChanged);
            MapViewInitializedEvent.Subscribe(OnMapViewInitialized);
            ProjectClosedEvent.Subscribe(OnProjectClosed);
            ProjectOpenedEvent.Subscribe(OnProjectOpened);

        }

        /// <summary>
        /// Resets both per-project flags so the next project opened starts with neither settings
        /// read nor settings refused.
        /// </summary>
        private void OnProjectClosed(EventArgs args)
        {
            _settingsReadForCurrentProject = false;
            _settingsRefusedForCurrentProject = false;
        }

        /// <summary>
        /// Pro calls OnReadSettingsAsync before this event only when the project has stored module
        /// settings, so a false flag means there is nothing to restore and any cache from a
        /// previous project must be dropped.
        /// </summary>
        private void OnProjectOpened(EventArgs args)
        {
            // If OnReadSettingsAsync was called for this project,
            // _settingsReadForCurrentProject is already true and the metadata must be kept.
            if (_settingsReadForCurrentProject)
                return;

            // No settings stored for this project — force a clean slate.
            _metadataCache.Clear();
            var metadataService = Container.Resolve<IMetadataService>();
            metadataService.Clear();
            MetadataService.RaiseMetadataChanged();
        }

        /// <summary>
        /// Returns the OAuth2 token for an ArcGIS service URL by finding the matching portal account.
        /// Checks the URL host directly first, then falls back to the server's info endpoint to
        /// resolve the actual owning account.
        /// </summary>
        public static string? GetTokenForServiceUrl(string? serviceUrl)
        {
            // Returns null for an empty or non-absolute URL, before any portal is consulted.
            if (string.IsNullOrEmpty(serviceUrl)) return null;
            if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out var uri)) return null;

            // Only portals the user is currently signed on to can supply a token.
            var portals = ArcGIS.Desktop.Core.ArcGISPortalManager.Current
                .GetPortals().Where(p => p.IsSignedOn()).ToList();

            string? TokenByHost(string host) =>
                portals.FirstOrDefault(p => p.PortalUri?.Host.Equals(host, StringComparison.OrdinalIgnoreCase) == true)
                       ?.GetToken();

            // 1. Direct match on the URL host
            var token = TokenByHost(uri.Host);
            if (token != null) return token;

            // 2. Query the ArcGIS REST "info" endpoint to find the owning organisation.
            var (owningSystemUrl, owningTenant) = TryGetServerInfo(serviceUrl);

            // Any failure in the info request, a response without owningSystemUrl, or an
            // unparsable URL gives null.
            if (owningSystemUrl == null) return null;
            if (!Uri.TryCreate(owningSystemUrl, UriKind.Absolute, out var owningUri)) return null;

            // ArcGIS.com hosted content → any *.arcgis.com portal (org or www) will be the token owner,
            // provided the service itself is hosted on arcgis.com
            if (owningUri.Host.Equals("www.arcgis.com", StringComparison.OrdinalIgnoreCase))
            {
                // For ArcGIS Online ownership the service host itself must end in ".arcgis.com";
                // the token then comes from the first signed-on portal whose host also ends that
                // way.
                if (!uri.Host.EndsWith(".arcgis.com", StringComparison.OrdinalIgnoreCase)) return null;
                return portals.FirstOrDefault(p =>
                    p.PortalUri?.Host.EndsWith(".arcgis.com", StringComparison.OrdinalIgnoreCase) == true)
                    ?.GetToken();
            }

            // Enterprise / On-Premises → match owning server host, and confirm that the owning
            // portal lists the service host among its federated servers
            var owningPortal = portals.FirstOrDefault(p =>
                p.PortalUri?.Host.Equals(owningUri.Host, StringComparison.OrdinalIgnoreCase) == true);
            // The owning portal must be signed on and have a token, and it must list the service
            // host among its federated servers, or null is returned.
            if (owningPortal?.PortalUri == null) return null;
            var owningToken = owningPortal.GetToken();
            if (owningToken == null) return null;
            return IsFederatedServer(owningPortal.PortalUri, owningToken, uri.Host) ? owningToken : null;
        }

        /// <summary>
        /// Asks the portal for its servers list and reports whether any listed server URL has the
        /// given host (case-insensitive). The call blocks the calling thread for up to five
        /// seconds; any exception, a response without a "servers" array, or no match gives false.
        /// </summary>
        private static bool IsFederatedServer(Uri portalUri, string token, string serverHost)
        {
            try
            {
                var serversUrl = portalUri.AbsoluteUri.TrimEnd('/')
                    + "/sharing/rest/portals/self/servers?f=json&token=" + Uri.EscapeDataString(token);

                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var json = http.GetStringAsync(serversUrl).GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("servers", out var servers) && servers.ValueKind == JsonValueKind.Array)
                {
                    foreach (var server in servers.EnumerateArray())
                    {
                        if (server.TryGetProperty("url", out var url)
                            && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var serverUri)
                            && serverUri.Host.Equals(serverHost, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Calls the ArcGIS REST info endpoint for the service and returns its owningSystemUrl and
        /// owningTenant, blocking for up to five seconds. A URL without "/rest/" or any failure
        /// yields (null, null).
        /// </summary>
        private static (string? owningSystemUrl, string? owningTenant) TryGetServerInfo(string serviceUrl)
        {
            try
            {
                // Find the /rest/ boundary so we can query the info endpoint.
                var restIdx = serviceUrl.IndexOf("/rest/", StringComparison.OrdinalIgnoreCase);
                if (restIdx < 0) return (null, null);

                // Cuts the URL after the first "/rest/" and appends "info?f=json"; for example
                // ".../arcgis/rest/services/Roads/FeatureServer/0" becomes
                // ".../arcgis/rest/info?f=json".
                var adminInfoUrl = serviceUrl[..(restIdx + "/rest/".Length)] + "info?f=json";

                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var json = http.GetStringAsync(adminInfoUrl).GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(json);

                var owningSystemUrl = doc.RootElement.TryGetProperty("owningSystemUrl", out var ous) ? ous.GetString() : null;
                var owningTenant    = doc.RootElement.TryGetProperty("owningTenant",    out var ot ) ? ot.GetString()  : null;
                return (owningSystemUrl, owningTenant);
            }
            catch { }

            return (null, null);
        }

        /// <summary>
        /// Passes the given features to the toolbar event handlers for display.
        /// </summary>
        [CLSCompliant(false)]
        public void DisplayFeatures(Dictionary<BasicFeatureLayer, List<long>> features)
        {
            var args = new ToolBarEventArgs
            {
                EventType = ToolBarEvent.VIEW_FEATURES,
                Features = features
            };
            // Routed through HandleToolbarEvents so ToolbarEventHandlers subscribers receive it
            // like a ribbon event; SetCrossSectionGeometry does the same with
            // SET_CROSS_SECTION_GEOMETRY.
            HandleToolbarEvents(this, args);
        }

        /// <summary>
        /// Passes the given features as cross section geometry to the toolbar event handlers
        /// </summary>
        [CLSCompliant(false)]
        public void SetCrossSectionGeometry(Dictionary<BasicFeatureLayer, List<long>> features)
        {
            var args = new ToolBarEventArgs
            {
                EventType = ToolBarEvent.SET_CROSS_SECTION_GEOMETRY,
                Features = features
            };
            HandleToolbarEvents(this, args);
        }


        /// <summary>
        /// Create a DataServiceInfo from an ArcGIS Pro Layer
        /// </summary>
        /// <remarks>Obtains OAuth2 token for the layer's service connection if applicable</remarks>
        /// <remarks>Runs on the QueuedTask thread to work with Pro's main thread</remarks>
        /// <param name="layer"></param>
        /// <returns></returns>
        [CLSCompliant(false)]
        public static DataServiceInfo CreateDataServiceInfo(Layer layer)
        {
            // Blocks the calling thread until the QueuedTask work, including any token lookups,
            // has finished.
            return CreateDataServiceInfoAsync(layer).Result;
        }

        [CLSCompliant(false)]
        public static Task<DataServiceInfo> CreateDataServiceInfoAsync(Layer layer)
        {
            // Layer definitions are read inside QueuedTask.Run because Pro requires these calls on
            // its worker thread; the token lookup inside can make up to two blocking HTTP
            // requests.
            return QueuedTask.Run(() =>
            {
                var datainfo = new DataServiceInfo();
                var featureLayer = layer;

                switch (layer)
                {
                    // A sublayer of a feature layer takes its path and service URL from the
                    // parent, since the parent holds the data connection.
                    case SubLayer subLayer when subLayer.ParentLayer is FeatureLayer parentLayer:
                        datainfo.type = DataServiceType.FEATURECLASS;
                        datainfo.CatalogPath = parentLayer.GetPath().AbsolutePath;
                        datainfo.ServiceURL = (Uri)parentLayer.GetDefinition().DataConnection.GetValue("URL");
                        datainfo.token = GetTokenForServiceUrl(datainfo.ServiceURL?.AbsoluteUri);
                        break;
                    case FeatureLayer featureLayer2:
                        datainfo.type = DataServiceType.FEATURECLASS;
                        datainfo.CatalogPath = featureLayer2.GetPath().AbsolutePath;
                        // The service URL is read from the data connection's "URL" value and cast
                        // to Uri; the token is looked up from it, and is null when the URL is null
                        // or no portal matches.
                        datainfo.ServiceURL = (Uri)featureLayer?.GetDefinition().DataConnection.GetValue("URL");
                        datainfo.token = GetTokenForServiceUrl(datainfo.ServiceURL?.AbsoluteUri);
                        break;

                    // Layers that are neither feature layers nor feature sublayers come back typed
                    // UNKNOWN, with no path or token.
                    default:
                        datainfo.type = DataServiceType.UNKNOWN;
                        break;
                }
                return datainfo;
            });

        }

        /// <summary>
        /// Create a DataServiceInfo list from a dictionary of ArcGIS Pro FeatureLayers
        /// </summary>
        /// <param name="features"></param>
        /// <returns></returns>
        [CLSCompliant(false)]
        public static List<DataServiceInfo> CreateDataServiceInfoList(Dictionary<BasicFeatureLayer, List<long>> features)
        {

            // Only FeatureLayer keys are converted; other BasicFeatureLayer types are skipped.
            // Each result is marked selected and carries that layer's feature IDs; the call blocks
            // until the list is built.
            return QueuedTask.Run(() =>
            {
                var serviceInfos = new List<DataServiceInfo>();
                foreach (var feature in features)
                {
                    if (feature.Key is FeatureLayer)
                    {
                        var featureLayer = feature.Key as FeatureLayer;
                        var fids = feature.Value;
                        var serviceInfo = CreateDataServiceInfo(featureLayer);
                        serviceInfo.selected = true;
                        serviceInfo.ids = fids;
                        serviceInfos.Add(serviceInfo);
                    }
                }
                return serviceInfos;
            }).Result;
        }

        /// <summary>
        /// Returns the first open pane whose ContentID exactly equals the given map URI (ordinal
        /// comparison), or null.
        /// </summary>
        public static ArcGIS.Desktop.Framework.Contracts.Pane? FindPaneByURI(string mapuri)
        {
            foreach (var pane in FrameworkApplication.Panes)
            {
                if (pane.ContentID == mapuri)
                {
                    return pane;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the pane for the map URI and returns its MapView; null when no pane has that
        /// ContentID.
        /// </summary>
        public static MapView? FindMapViewByURI(string mapuri)
        {
            var pane = FindPaneByURI(mapuri);
            if (pane is not null)
            {
                var mapPane = pane as ArcGIS.Desktop.Mapping.IMapPane;
                return mapPane.MapView;
            }
            return null;
        }

        /// <summary>
        /// Sends a Webapp event to the active map view
        /// </summary>
        /// <param name="pro_event"></param>
        public static void SendWebAppEvent(
            CyvelioWebAppMessageType pro_event)
        {
            // Sends to the browser pane bound to the active map only; with no active map view or
            // no browser pane for it, the event is dropped.
            if (MapView.Active == null)
                return;

            var chromeModel = FindChromeViewModelForMap(MapView.Active.Map.URI);
            if (chromeModel is not null)
            {
                chromeModel.SendWebAppEvent(pro_event);
            }
        }

        public static void SendWebAppEvent(
            CyvelioWebAppMessageType pro_event,
            Dictionary<string,object> args)
        {
            if (MapView.Active == null)
                return;

            var chromeModel = FindChromeViewModelForMap(MapView.Active.Map.URI);
            if (chromeModel is not null)
            {
                chromeModel.SendWebAppEvent(pro_event,args);
            }
        }

        /// <summary>
        /// Returns the first open browser pane whose MapURI equals uri, or null when none does;
        /// callers check for null.
        /// </summary>
        private static ChromePaneViewModel FindChromeViewModelForMap(string uri)
        {

            var firstOrDefault = FrameworkApplication.Panes.OfType<ChromePaneViewModel>()
                .FirstOrDefault(chromeModel => chromeModel.MapURI == uri);
            return firstOrDefault;

        }

        /// <summary>
        /// Notifies the map's browser pane, then scans the map's TOC for metadata and raises a
        /// metadata change once the scan has finished. As an async void handler, exceptions from
        /// the scan are not returned to the caller.
        /// </summary>
        private async void OnMapViewInitialized(MapViewEventArgs args)
        {
            var map = args.MapView.Map;
            var chromeModel = FindChromeViewModelForMap(map.URI);
            if (chromeModel is not null)
            {
                chromeModel.onMapViewInitialized();
            }

            await MetadataTocScanner.ScanMapAsync(map);
            MetadataService.RaiseMetadataChanged();
        }

        private void OnMapMemberPropertiesChanged(MapMemberPropertiesChangedEventArgs args)
        {
            // The whole args object is forwarded once per changed member, so a browser pane whose
            // map has several changed members receives it several times.
            foreach (var mapMember in args.MapMembers)
            {
                var chromeModel = FindChromeViewModelForMap(mapMember.Map.URI);
                if (chromeModel is not null)
                {
                    chromeModel.OnMapMemberPropertiesChanged(args);
                }
            }
        }


        /// <summary>
        /// The TOC view is updated only for maps that also have a browser pane open.
        /// </summary>
        private void OnMapPropertyChanged(MapPropertyChangedEventArgs args)
        {
            var tocModel = TOCViewModel.GetTOCViewModel();
            foreach (var map in args.Maps)
            {
                var chromeModel = FindChromeViewModelForMap(map.URI);
                if (chromeModel is not null)
                {
                    chromeModel.OnMapPropertyChanged(map);
                    if (tocModel is not null)
                    {
                        tocModel.OnMapPropertyChanged(map);
                    }
                }
            }
            ;
        }

        /**
        * Convenience method to make sure UI updates happen on UI thread
        */
        public static void RunOnUIThread(Action action)
        {
            // Runs the action synchronously when already on the UI thread; otherwise it is queued
            // and this method returns before it runs.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(action);
            }
        }


        /// <summary>
        /// Only operational layers count. The first one decides the target: its map's browser pane
        /// receives the full args once on the UI thread, and the break stops handling for any
        /// further layers even if they belong to other maps.
        /// </summary>
        private void OnLayersAdded(LayerEventsArgs args)
        {
            var layers = args.Layers.Where(l => l.MapLayerType == MapLayerType.Operational).ToList();

            foreach (var layer in layers)
            {
                var mapUri = layer.Map.URI;

                // find the chrome ViewModel from the list of open views
                var chromeModel = FindChromeViewModelForMap(mapUri);
                RunOnUIThread(() =>
                {
                    if (chromeModel is not null)
                    {
                        chromeModel.OnLayersAdded(args);
                    }
                });
                break;
            }
        }

        /// <summary>
        /// Walks operational layers until one belongs to a map with a browser pane, forwards the
        /// full args to that pane once, and stops.
        /// </summary>
        private void OnLayersRemoved(LayerEventsArgs args)
        {

            var layers = args.Layers.Where(l => l.MapLayerType == MapLayerType.Operational).ToList();

            foreach (var layer in layers)
            {
                // find the chrome ViewModel from the list of open views
                var chromeModel = FindChromeViewModelForMap(layer.Map.URI);
                if (chromeModel is not null)
                {
                    chromeModel.OnLayersRemoved(args);
                    break;
                }
            }
        }


        /// <summary>
        /// Only the first operational layer is checked: if its map has no browser pane the method
        /// returns, otherwise that pane gets the full args once.
        /// </summary>
        private void OnLayersMoved(LayerEventsArgs args)
        {
            var layers = args.Layers.Where(l => l.MapLayerType == MapLayerType.Operational).ToList();

            foreach (var layer in layers)
            {
                if (layer.MapLayerType != MapLayerType.Operational)
                {
                    continue;
                }

                var chromeModel = FindChromeViewModelForMap(layer.Map.URI);
                if (chromeModel is null)
                {
                    return;
                }
                chromeModel.OnLayersMoved(args);
                break;
            }
        }

        [CLSCompliant(false)]
        public void OnSketchComplete(Geometry geometry)
        {
        }

        /// <summary>
        /// Passed to GroundModelCore.initialize so core code can tell whether it is running on
        /// Pro's QueuedTask worker thread.
        /// </summary>
        public static bool IsRunningOnWorkerThread()
        {
            return QueuedTask.OnWorker;
        }

        /// <summary>
        /// Backed by a static field and raises property change through SetProperty; EnableExtension
        /// sets it alongside the state.
        /// </summary>
        public string Message { get { return _extensionMessage; } set { SetProperty(ref _extensionMessage, value, () => Message); } }

        /// <summary>
        /// The setter ignores assignments, so the name stays fixed for the session.
        /// </summary>
        public string ProductName { get { return productName; } set { } }

        /// <summary>
        /// Setting Unavailable is ignored, and setting the current value does nothing. Enabled is
        /// ignored until a licence has been granted (the licensed state is on).
        /// </summary>
        public ExtensionState State
        {
            get
            {
                return _extensionState;
            }
            // Checks in order: no change, Unavailable, then Enabled without the licensed state
            // each return without effect. For example, Enabled before sign-in is ignored, while
            // Disabled from Enabled always goes through EnableExtension(false).
            set
            {
                if (_extensionState == value)
                    return;
                if (value == ExtensionState.Unavailable)
                    return;
                if (value == ExtensionState.Enabled && !FrameworkApplication.State.Contains("pelriza_module_licensed"))
                    return;
                if (value == ExtensionState.Disabled)
                {
                    EnableExtension(false);
                }
                else
                {
                    EnableExtension(true);
                }
            }
        }

        /// <summary>
        /// Static backing field for Message, so the text is shared across instances.
        /// </summary>
        private static string _extensionMessage;


        /// <summary>
        /// Called by Framework when the module is initialized
        /// </summary>
        /// <returns>True if the module initialized successfully</returns>
        protected override bool Initialize()
        {
            //
            // Set ourselves up for injections
            //
            var builder = new ContainerBuilder();
            // The metadata service is a single shared instance, and every IMetadataExtractor type
            // in the extractor interface's assembly is registered as a singleton; settings reading
            // resolves the service, so the container must exist before any settings callback.
            builder.RegisterType<MetadataService>()
                .As<IMetadataService>()
                .SingleInstance();
            builder.RegisterAssemblyTypes(typeof(IMetadataExtractor).Assembly)
                .AssignableTo<IMetadataExtractor>()
                .As<IMetadataExtractor>()
                .SingleInstance();
            Container = builder.Build();

            // ArcGIS Pro add-ins package OpenCvSharp differently from a standard .NET project. Register an explicit resolver
            // so the OpenCvSharp assembly can load the native library from the installed add-in directory.
            //
            // The native library is loaded by its full path in the add-in directory.
            NativeLibrary.SetDllImportResolver(
                typeof(OpenCvSharp.Mat).Assembly,
                (libraryName, assembly, searchPath) =>
                {
                    // Returning IntPtr.Zero hands other library names, and a platform whose add-in
                    // folder has no OpenCvSharpExtern.dll, back to the default probing.
                    if (libraryName != "OpenCvSharpExtern")
                        return IntPtr.Zero;
                    // Loads OpenCvSharpExtern.dll by full path from the add-in's own folder; a
                    // failed load returns IntPtr.Zero so normal probing continues.
                    var resolvedPath = Path.Combine(
                        GroundModelCore.AddinAssemblyLocation(),
                        "OpenCvSharpExtern.dll");
                    return NativeLibrary.TryLoad(resolvedPath, out var handle) ? handle : IntPtr.Zero;
                });

            // Starts disabled so nothing is enabled before a license is confirmed.
            EnableExtension(false);

            // Trace level lets every message through to the dock pane log provider; level
            // filtering is left to that provider.
            using var loggerFactory = LoggerFactory.Create(builder =>
            {
                builder
                    .AddProvider(new DockPaneLoggerProvider())
                    .SetMinimumLevel(LogLevel.Trace);
            });
            logger = loggerFactory.CreateLogger<GroundModelModule>();

            // Start the GroundModel
            GroundModelCore.initialize(logger, IsRunningOnWorkerThread);

            // hook up GroundModelModule logging to Core logging messages
            CoreLogger.Instance.LogMessageEvent += new CoreLogger.LogMessageHandler(CoreLogMessageEventHandler);

            // Installs the Pro-specific item loader for core code; it is set after core
            // initialization.
            ProInputItemLoader.setProItemLoaderInstance(new ProInputLoaderGM());

            var addinfos = ArcGIS.Desktop.Framework.FrameworkApplication.GetAddInInfos();
            foreach (var info in addinfos)
            {
                // Matches this add-in's ID to log its version and target Pro version and to warn
                // when Pro reports it as incompatible.
                if (info.ID == "{3eab252e-84f9-41c0-a755-65a0c7537749}") // ID must match Config.xml
                {
                    var product = ProductName;
                    var version = info.Version;
                    var targetVersion = info.TargetVersion;

                    logger.LogInformation($"Starting Cyvelio {product} {version} for ArcGIS Pro {targetVersion}");

                    if (!info.IsCompatible)
                    {
                        logger.LogWarning($"Add-in is not compatible with this version of ArcGIS Pro");
                    }
                }
            }

            // Events are subscribed before the license managers are created, so a license state
            // change raised during startup finds the handlers in place.
            SubscribeToEvents();

            // Always start with no license — user must authenticate first.
            SetLicenseConsumedState(false);

            // The UseCyvelioJwt setting selects the license path once per session. JWT
            // verification and the Duke ENT silent sign-in both start without awaiting, so
            // Initialize returns while they run and their results arrive later through
            // OnEntLicenseStateChanged.
            if (Cyvelio.Properties.Settings.Default.UseCyvelioJwt)
            {
                var jwtPath = Cyvelio.Properties.Settings.Default.CyvelioJwtPath ?? string.Empty;
                jwtLicenseManager = new CyvelioJwtLicenseManager(logger, jwtPath);
                jwtLicenseManager.LicenseStateChanged += OnEntLicenseStateChanged;
                _ = jwtLicenseManager.VerifyAsync();
            }
            else
            {
                dukeEntLicenseManger = new DukeEntLicenseManager(logger);
                dukeEntLicenseManger.LicenseStateChanged += OnEntLicenseStateChanged;

                // Silent sign-in and checkout on startup when a token is stored.
                if (dukeEntLicenseManger.HasStoredToken())
                {
                    _ = LoginAndCheckoutEntAsync();
                }
            }

            // Returns the base result; the license outcome does not affect whether the module
            // loads.
            return base.Initialize();
        }

        /// <summary>
        /// Maps core log levels to the module logger; Critical and any other level not listed are
        /// logged as Information.
        /// </summary>
        private void CoreLogMessageEventHandler(object sender, CoreLogMessageEventArgs e)
        {
            switch (e.Level)
            {
                case LogLevel.Warning:
                    logger.LogWarning(e.Message);
                    break;
                case LogLevel.Error:
                    logger.LogError(e.Message);
                    break;
                case LogLevel.Information:
                    logger.LogInformation(e.Message);
                    break;
                case LogLevel.Trace:
                    logger.LogTrace(e.Message);
                    break;
                case LogLevel.Debug:
                    logger.LogDebug(e.Message);
                    break;
                default:
                    logger.LogInformation(e.Message);
                    break;
            }
        }

        /// <summary>
        /// Returns the version of the installed add-in with the matching ID, or throws
        /// ApplicationException if none matches; both OnReadSettingsAsync and OnWriteSettingsAsync
        /// call it.
        /// </summary>
        public static string GetGroundModelVersion()
        {
            var addinfos = ArcGIS.Desktop.Framework.FrameworkApplication.GetAddInInfos();
            foreach (var info in addinfos)
            {
                if (info.ID == "{3eab252e-84f9-41c0-a755-65a0c7537749}") // ID must match Config.xml
                {
                    return info.Version;
                }
            }
            throw new ApplicationException("Failed to detect Ground Model version");
        }

        /// <summary>
        /// Called by Framework when ArcGIS Pro is closing
        /// </summary>
        protected override void Uninitialize()
        {
            // Shutdown order: dispose the JWT manager, start the Duke ENT seat release without
            // awaiting it, then shut down the core.
            jwtLicenseManager?.Dispose();
            _ = dukeEntLicenseManger?.ReleaseLicensesAsync();
            GroundModelCore.Uninitialize();
            base.Uninitialize(); //note: for starter modules, Uninitialize will not be called if Initialize returns false.
        }

        /// <summary>
        /// Called by Pro with the project's stored settings. Marks settings as read, empties the
        /// metadata state, then picks a path: null settings give fresh defaults, the legacy
        /// browser-scene key is converted, a newer version is refused, and otherwise the current
        /// format is loaded followed by the metadata.
        /// </summary>
        protected override Task OnReadSettingsAsync(ModuleSettingsReader settings)
        {
            _settingsReadForCurrentProject = true;
            _metadataCache.Clear();
            var metadataService = Container.Resolve<IMetadataService>();
            metadataService.Clear();

            var scenes = new Dictionary<string, string>();
            // With no settings object, defaults are installed and metadata is not read.
            if (settings == null)
            {  // Assuming no settings for an empty project
                projectSettingsData = new ProjectSettingsData_3();
                return Task.FromResult(0);
            }

            // A legacy entry is converted by copying its Scenes into a new ProjectSettingsData_3;
            // this path returns without reading the project-scoped metadata.
            var settingsV1 = settings.Get(ProjectSettingsDataKeys.KeyBrowserScene);
            if (settingsV1 != null)
            {
                var oldSettings = JsonSerializer.Deserialize<ProjectSettingsData_1>(settingsV1 as string, (JsonSerializerOptions)null!);
                projectSettingsData = new ProjectSettingsData_3
                {
                    Scenes = oldSettings!.Scenes
                };
                return Task.FromResult(0);
            }


            // Version Check
            string keyVersion = ProjectSettingsDataKeys.KeyVersion;
            string keySettings = ProjectSettingsDataKeys.KeySettings;
            var versionObject = settings.Get(keyVersion);
            if (versionObject != null)
            {
                // int.Parse throws when the stored version is not an integer. A version above
                // ProjectSettingsDataKeys.Version sets the refused flag, so the newer data is
                // neither loaded nor overwritten on save.
                int version = int.Parse(versionObject.ToString());
                // Settings newer than this build are refused so they are not loaded and later
                // overwritten in an older format (OnWriteSettingsAsync then writes nothing).
                if (version > ProjectSettingsDataKeys.Version)
                {
                    _settingsRefusedForCurrentProject = true;
                    MessageBox.Show("Failed to read Ground Model settings. They may have been created in a newer version of Ground Model");
                    return Task.FromResult(0);
                }
                // From version 3 the stored add-in version is read, but the value is not used
                // further.
                if (version >= 3)
                {
                    var settingsGroundModel = settings.Get(ProjectSettingsDataKeys.KeyGroundModelVersion);
                    if (settingsGroundModel != null)
                    {
                        _ = settingsGroundModel.ToString();
                    }
                }
            }

            // Without the settings key the current settings object is kept and metadata is not
            // read.
            object? settingsObject = settings.Get(keySettings);

            if (settingsObject == null)
            { // could not find settings..
                return Task.FromResult(0);
            }

            // Deserialized with default options; a null JSON value would make projectSettingsData
            // null.
            var theSettings = JsonSerializer.Deserialize<ProjectSettingsData_3>(settingsObject.ToString());

            _ = GetGroundModelVersion();

            projectSettingsData = theSettings;
            // Metadata is read last, only on this path, which fills the cache for the
            // project-scoped key.
            return ReadMeatadataSettingsAsync(settings);
        }

        /// <summary>
        /// Writes the settings version, the serialized settings, the add-in version and the
        /// metadata cache; if the read was refused for a newer version, nothing is written at all.
        /// </summary>
        protected override async Task OnWriteSettingsAsync(ModuleSettingsWriter settings)
        {
            if (_settingsRefusedForCurrentProject)
                return;

            // write settings to Project file
            var projectSettings = _projectSettingsData;

            var currentScenes = new Dictionary<string, string>();

            // With scene saving off, every stored scene is dropped. Otherwise Scenes is rebuilt
            // from initialized browser panes only, so a map without an open, initialized pane
            // loses its stored scene.
            if (projectSettings.SaveScene == false)
            {
                // User disabled scene saving — purge stale scene data
                projectSettings.Scenes = currentScenes;
            }
            else
            {
                // update our settings
                var panes = FrameworkApplication.Panes.OfType<ChromePaneViewModel>().ToList();
                // Uninitialized panes are skipped since their browsers have no scene to return.
                panes = panes.FindAll(pane => pane.Initialized);
                foreach (var pane in panes)
                {
                    var mapName = pane.GetMapName();
                    var scene = await pane.GetSceneFromBrowserAsJSON();
                    if (scene is not null)
                    {
                        currentScenes[mapName] = scene;
                    }
                    else
                    {
                        // No scene from the browser — preserve existing scene from settings
                        if (projectSettings.HasMap(mapName))
                        {
                            // When the browser returns no scene, the scene already stored for that
                            // map name is kept instead of being dropped.
                            currentScenes[mapName] = projectSettings.GetScene(mapName);
                        }
                    }
                }
                // projectSettings and _projectSettingsData refer to the same object, so Scenes is
                // also what gets serialized below.
                _projectSettingsData.Scenes = currentScenes;
            }

            var serializedSettings = JsonSerializer.Serialize(projectSettings);
            string keyVersion = ProjectSettingsDataKeys.KeyVersion;
            string keySettings = ProjectSettingsDataKeys.KeySettings;
            // The version written is the settings object's own Version, which OnReadSettingsAsync
            // compares with ProjectSettingsDataKeys.Version on the next open.
            settings.Add(keyVersion, projectSettingsData.Version.ToString());
            settings.Add(keySettings, serializedSettings);

            // Throws if the add-in ID is not found, which stops the write before the metadata is
            // saved.
            var groundModelVersion = GetGroundModelVersion();
            var keyGroundModel = ProjectSettingsDataKeys.KeyGroundModelVersion;
            settings.Add(keyGroundModel, groundModelVersion);

            // write metadata
            await this.WriteMeatadataSettingsAsync(settings);
        }

        /// <summary>
        /// Returns the stored scene JSON for a map name, or null when the settings hold no entry
        /// for it.
        /// </summary>
        public string? GetBrowserSceneFromSettings(string mapName)
        {
            if (_projectSettingsData.HasMap(mapName))
            {
                return _projectSettingsData.GetScene(mapName);
            }
            return null;
        }

        /// <summary>
        /// Always allows the add-in to be unloaded.
        /// </summary>
        protected override bool CanUnload()
        {
            return true;
        }

        /// <summary>
        /// A browser pane whose map URI is null is closed as soon as it opens, since the module
        /// cannot match it to any map.
        /// </summary>
        protected override void OnPaneOpened(ArcGIS.Desktop.Framework.Contracts.Pane pane)
        {
            base.OnPaneOpened(pane);

            // Close ChromePaneViewModel panes that have no associated map.
            if (pane is ChromePaneViewModel chromePane && chromePane.GetMapUri() == null)
            {
                pane.Close();
            }
        }

        [CLSCompliant(false)]
        protected override void OnPaneClosing(
            ArcGIS.Desktop.Framework.Contracts.Pane pane,
            CancelRoutedEventArgs e)
        {
            // Subscribers are told first, while the pane is still open and before its browser
            // state is torn down.
            UIEventHandlers?.Invoke(this, new UIEventArgs
            {
                EventType = UIEvent.VIEW_CLOSING,
                pane = pane
            });

            // Stored for OnActivePaneChanged, which Pro may raise for this pane while it closes.
            closingInstanceId = pane.InstanceID;
            if (pane.ContentID == "PelriZa_UI_ChromePane")
            {
                // For a browser pane the open-browser count is decremented and the pane is told to
                // prepare for closing; ribbon states are cleared only when it is the current
                // viewer. A SEGY scanner pane closes its open file instead.
                ChromePaneViewModel.BrowserCount--;
                (pane as ChromePaneViewModel).PaneAboutToClose();
                if (pane == ChromePaneViewModel.CurrentChromeViewer)
                {
                    ChromePaneViewModel.DeactivateBrowserStates();
                }
            }
            else if (pane.ContentID == "Cyvelio_SEGYScanner")
            {
                (pane as SEGYScannerViewModel).CloseFile();
            }
            base.OnPaneClosing(pane, e);
        }

        protected override void OnPaneClosed(ArcGIS.Desktop.Framework.Contracts.Pane pane)
        {

            // The current-viewer reference is cleared only after the pane has fully closed, so it
            // never points at a closed pane.
            if (pane == ChromePaneViewModel.CurrentChromeViewer)
            {
                ChromePaneViewModel.CurrentChromeViewer = null;
            }
            base.OnPaneClosed(pane);
        }

        /// <summary>
        /// Both activation overrides only defer to the base class; active-pane tracking is done in
        /// OnActivePaneChanged.
        /// </summary>
        protected override void OnPaneActivated(ArcGIS.Desktop.Framework.Contracts.Pane pane)
        {
            base.OnPaneActivated(pane);
        }

        protected override void OnPaneDeactivated(Pane pane)
        {
            base.OnPaneDeactivated(pane);
        }
    }
}
