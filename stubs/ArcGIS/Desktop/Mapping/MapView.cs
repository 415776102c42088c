// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapView): the view of a map in a
// map pane. The stand-in host opens no map panes, so there is no active map view.
namespace ArcGIS.Desktop.Mapping
{
    public class MapView
    {
        internal MapView(Map map, ArcGIS.Core.CIM.MapViewingMode viewingMode)
        {
            Map = map;
            ViewingMode = viewingMode;
        }

        public static MapView Active => null;

        public ArcGIS.Core.CIM.MapViewingMode ViewingMode { get; }

        public Map Map { get; }

        /// <summary>The stand-in view draws nothing, so it is ready at once.</summary>
        public bool IsReady => true;

        /// <summary>True when the layer is in this view's map; nothing is drawn.</summary>
        public bool ZoomTo(Layer layer) => Map.GetLayersAsFlattenedList().Contains(layer);
    }
}
