// Classes the module and ToolBase.cs call whose own versions are written with other jobs and are not
// in the build yet: ChromePaneViewModel and TocItem (missing from the tree; the viewer, J4 and J9),
// TOCViewModel and LayerUtils (TOCViewModel.cs and LayerUtils.cs are on NotYetBuilt) and GPUtils
// (missing; J10). Only the members called here, with no web viewer or geoprocessing behind them: no
// viewer pane is open, so there is no scene and nothing to forward. Delete each class when its own version builds.
using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;

namespace Cyvelio
{
    internal class ChromePaneViewModel : Pane
    {
        /// <summary>Open viewer panes.</summary>
        public static int BrowserCount;

        /// <summary>The viewer pane of the active map, null when none.</summary>
        public static ChromePaneViewModel CurrentChromeViewer { get; set; }

        /// <summary>The map this viewer pane shows (its CIM path).</summary>
        public string MapURI { get; set; }

        /// <summary>The web viewer has loaded.</summary>
        public bool Initialized { get; protected set; }

        public string BufferText { get; set; }

        public static void DeactivateBrowserStates()
        {
        }

        public void ActivateBrowserStates()
        {
        }

        public string GetMapUri() => MapURI;

        public string GetMapName() => DataServiceInfo.GetMapNameFromCIMPATH(MapURI);

        /// <summary>The viewer's scene as JSON; null while the viewer has not given one.</summary>
        public Task<string> GetSceneFromBrowserAsJSON() => Task.FromResult<string>(null);

        public void PaneAboutToClose()
        {
            Initialized = false;
        }

        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event)
        {
        }

        public void SendWebAppEvent(CyvelioWebAppMessageType pro_event, Dictionary<string, object> args)
        {
        }

        public void onMapViewInitialized()
        {
        }

        public void OnMapMemberPropertiesChanged(MapMemberPropertiesChangedEventArgs args)
        {
        }

        public void OnMapPropertyChanged(Map map)
        {
        }

        public void OnLayersAdded(LayerEventsArgs args)
        {
        }

        public void OnLayersRemoved(LayerEventsArgs args)
        {
        }

        public void OnLayersMoved(LayerEventsArgs args)
        {
        }
    }

    internal class TOCViewModel : DockPane
    {
        private const string _dockPaneID = "Cyvelio_TOC";

        public static bool HasBeenCreated = false;

        private bool _viewEnabled;

        protected TOCViewModel()
        {
            HasBeenCreated = true;
        }

        public bool ViewEnabled => _viewEnabled;

        public void SetViewEnabled(bool enabled)
        {
            _viewEnabled = enabled;
        }

        internal static TOCViewModel GetTOCViewModel()
        {
            return FrameworkApplication.DockPaneManager.Find(_dockPaneID) as TOCViewModel;
        }

        internal static void Show()
        {
            FrameworkApplication.DockPaneManager.Find(_dockPaneID)?.Activate();
        }

        public void OnMapPropertyChanged(Map map)
        {
        }
    }

    internal class TocItem
    {
    }

    public static class LayerUtils
    {
        // As in LayerUtils.cs.
        public static Map GetMapByUri(string mapUri)
        {
            Map map = null;
            if (Project.Current != null)
            {
                var mapItems = Project.Current.GetItems<MapProjectItem>();

                foreach (var mapItem in mapItems)
                {
                    if (mapItem.Path == mapUri || DataServiceInfo.GetMapNameFromCIMPATH(mapItem.Path) == mapUri)
                    {
                        map = mapItem.GetMap();
                        break;
                    }
                }
            }
            return map;
        }

        // As in LayerUtils.cs.
        public static Layer getLayerByUri(string mapUri, string layerUri)
        {
            Map map = GetMapByUri(mapUri);
            if (map != null)
            {
                foreach (var layer in map.GetLayersAsFlattenedList())
                {
                    if (layer.URI == layerUri)
                    {
                        return layer;
                    }
                }
            }
            return null;
        }

        // As in LayerUtils.cs (VdsFeatureClassCopyDockpaneViewModel calls it), without its unused
        // EditOperation.
        public static async void UpdateFieldAsync(string gdbPath, string featureClassName, long objectId, string fieldName, object newValue)
        {
            await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() =>
            {
                // The field is written directly through the geodatabase's ApplyEdits.
                using (var geodatabase = new ArcGIS.Core.Data.Geodatabase(new ArcGIS.Core.Data.FileGeodatabaseConnectionPath(new System.Uri(gdbPath))))
                using (var tmpfeatureClass = geodatabase.OpenDataset<ArcGIS.Core.Data.FeatureClass>(featureClassName))
                {
                    // Query the specific feature to update
                    ArcGIS.Core.Data.QueryFilter queryFilter = new ArcGIS.Core.Data.QueryFilter
                    {
                        WhereClause = $"OBJECTID = {objectId}"
                    };

                    using (var cursor = tmpfeatureClass.Search(queryFilter, false))
                    {
                        if (cursor.MoveNext())
                        {
                            using (var feature = (ArcGIS.Core.Data.Feature)cursor.Current)
                            {
                                // The field value and Store run together as one geodatabase edit.
                                geodatabase.ApplyEdits(() =>
                                {
                                    feature[fieldName] = newValue;
                                    feature.Store();
                                });
                            }
                        }
                    }
                }
            });
        }

        /// <summary>Refreshes the display of the layer the item came from; no viewer pane or table view is open here.</summary>
        public static void updateDataSource(ProInputItem inputLayer)
        {
        }
    }

    public static class GPUtils
    {
        /// <summary>Raster statistics computed by geoprocessing; null (no statistics) here.</summary>
        public static RasterStats GetRasterStats2(string path) => null;
    }
}
