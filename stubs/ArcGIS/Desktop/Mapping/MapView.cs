// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapView): the view of a map in a map
// pane; Active is the view of the active map pane, null while none is open.
namespace ArcGIS.Desktop.Mapping
{
    public class MapView
    {
        internal MapView(Map map)
        {
            Map = map;
        }

        public static MapView Active { get; internal set; }

        public Map Map { get; }
    }
}
