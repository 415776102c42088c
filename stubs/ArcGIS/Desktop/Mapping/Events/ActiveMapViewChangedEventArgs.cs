// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.ActiveMapViewChangedEventArgs):
// the map view that became active and the one that was.
namespace ArcGIS.Desktop.Mapping.Events
{
    public class ActiveMapViewChangedEventArgs : EventArgs
    {
        public ActiveMapViewChangedEventArgs(MapView incomingView, MapView outgoingView)
        {
            IncomingView = incomingView;
            OutgoingView = outgoingView;
        }

        public MapView IncomingView { get; }

        public MapView OutgoingView { get; }
    }
}
