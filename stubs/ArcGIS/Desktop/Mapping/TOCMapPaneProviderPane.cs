// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.TOCMapPaneProviderPane): a pane
// that shows a map's contents in the Contents pane while it is active; it is bound to the map by
// the map's URI.
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class TOCMapPaneProviderPane : ViewStatePane
    {
        protected CIMView _cimView;

        /// <summary>Whether the host docks the pane under its map's view.</summary>
        protected bool _dockUnderMapView;

        protected TOCMapPaneProviderPane(CIMView view) : base(view)
        {
            _cimView = view;
        }

        /// <summary>The CIM path of the bound map; null until SetMapURI.</summary>
        public string MapURI { get; private set; }

        protected Task SetMapURI(string mapURI)
        {
            MapURI = mapURI;
            return Task.CompletedTask;
        }
    }
}
