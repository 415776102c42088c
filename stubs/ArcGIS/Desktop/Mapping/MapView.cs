// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapView): the view of a map in a
// map pane. The stand-in host opens no map pane, so there is no active view.
using ArcGIS.Core.CIM;

// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapView): the view of a map in a map
// pane; Active is the view of the active map pane, null while none is open.
namespace ArcGIS.Desktop.Mapping
{
    public class MapView
    {
        internal MapView(Map map, MapViewingMode viewingMode)
        {
            Map = map;
            ViewingMode = viewingMode;
        }

        /// <summary>The active map view, null when no map view is open.</summary>
        public static MapView Active { get; private set; }

        public Map Map { get; }

        public MapViewingMode ViewingMode { get; }

        /// <summary>The stand-in's views draw nothing, so they are ready at once.</summary>
        public bool IsReady => true;

        /// <summary>The stand-in's views draw nothing, so zooming only reports success.</summary>
        public bool ZoomTo(Layer layer, bool selectedOnly = false, TimeSpan? duration = null) => layer != null;
        internal MapView(Map map)
        {
            Map = map;
        }

        public static MapView Active { get; internal set; }

        public Map Map { get; }
    }
}
