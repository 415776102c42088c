// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.TOCMapPaneProviderPane): a custom
// pane that shows a map's contents in the table of contents while it is active.
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class TOCMapPaneProviderPane : ViewStatePane
    {
        protected CIMView _cimView;
        protected bool _dockUnderMapView;
        private string _mapURI;

        protected TOCMapPaneProviderPane(CIMView view) : base(view)
        {
            _cimView = view;
        }

        /// <summary>Sets the map whose contents the table of contents shows for this pane.</summary>
        protected Task SetMapURI(string mapURI)
        {
            _mapURI = mapURI;
            return Task.CompletedTask;
        }
    }
}
