// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapPropertyChangedEvent): raised when a map's properties (name, spatial reference) change.
using ArcGIS.Core.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class MapPropertyChangedEvent
    {
        private static readonly MapEvent<MapPropertyChangedEventArgs> _event = new MapEvent<MapPropertyChangedEventArgs>();

        public static SubscriptionToken Subscribe(Action<MapPropertyChangedEventArgs> action, bool keepSubscriberAlive = false) => _event.Subscribe(action);

        public static void Unsubscribe(Action<MapPropertyChangedEventArgs> action) => _event.Unsubscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(MapPropertyChangedEventArgs args) => _event.Publish(args);
    }
}
