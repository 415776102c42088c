// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events): the arguments of the map
// events.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping.Events
{
    public class LayerEventsArgs : EventArgs
    {
        public LayerEventsArgs(IEnumerable<Layer> layers) { Layers = layers.ToList(); }
        public IReadOnlyList<Layer> Layers { get; }
    }

    public class MapPropertyChangedEventArgs : EventArgs
    {
        public MapPropertyChangedEventArgs(IEnumerable<Map> maps) { Maps = maps.ToList(); }
        public IReadOnlyList<Map> Maps { get; }
    }

    public class MapMemberPropertiesChangedEventArgs : EventArgs
    {
        public MapMemberPropertiesChangedEventArgs(IEnumerable<MapMember> mapMembers) { MapMembers = mapMembers.ToList(); }
        public IReadOnlyList<MapMember> MapMembers { get; }
    }

    public class MapViewEventArgs : EventArgs
    {
        public MapViewEventArgs(MapView mapView) { MapView = mapView; }
        public MapView MapView { get; }
    }

    public class ActiveMapViewChangedEventArgs : EventArgs
    {
        public ActiveMapViewChangedEventArgs(MapView incomingView, MapView outgoingView) { IncomingView = incomingView; OutgoingView = outgoingView; }
        public MapView IncomingView { get; }
        public MapView OutgoingView { get; }
    }
}
