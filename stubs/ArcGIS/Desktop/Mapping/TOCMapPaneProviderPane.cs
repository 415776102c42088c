// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.TOCMapPaneProviderPane): a custom
// pane that keeps its view state and works on one map, named by the map's URI.
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class TOCMapPaneProviderPane : Pane
    {
        protected CIMView _cimView;

        /// <summary>The host docks such a pane under the map view it works on.</summary>
        protected bool _dockUnderMapView;

        protected TOCMapPaneProviderPane(CIMView view)
        {
            _cimView = view;
        }

        /// <summary>The state the host saves with the project.</summary>
        public abstract CIMView ViewState { get; }

        public string MapURI { get; private set; }

        protected Task SetMapURI(string mapURI)
        {
            MapURI = mapURI;
            return Task.CompletedTask;
        }
    }
}
