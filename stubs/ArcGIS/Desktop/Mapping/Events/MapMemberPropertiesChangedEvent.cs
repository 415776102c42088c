// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapMemberPropertiesChangedEvent):
// properties of layers changed (visibility, name...). Subscribers are called on the publishing thread.
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class MapMemberPropertiesChangedEvent
    {
        private static readonly EventSubscribers<MapMemberPropertiesChangedEventArgs> _subscribers = new EventSubscribers<MapMemberPropertiesChangedEventArgs>();

        public static void Subscribe(Action<MapMemberPropertiesChangedEventArgs> action) => _subscribers.Subscribe(action);

        public static void Publish(MapMemberPropertiesChangedEventArgs args) => _subscribers.Publish(args);
    }
}
