// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapView): the view of a map in a
// map pane. The stand-in host opens no map panes, so there is no active map view.
namespace ArcGIS.Desktop.Mapping
{
    public class MapView
    {
        public static MapView Active => null;

        public ArcGIS.Core.CIM.MapViewingMode ViewingMode { get; }
    }
}
