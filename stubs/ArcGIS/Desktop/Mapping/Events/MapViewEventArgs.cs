// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapViewEventArgs): the map
// view an event is about.
namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapViewEventArgs : EventArgs
    {
        public MapViewEventArgs(MapView mapView)
        {
            MapView = mapView;
        }

        public MapView MapView { get; }
    }
}
