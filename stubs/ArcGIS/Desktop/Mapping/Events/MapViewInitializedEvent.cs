// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapViewInitializedEvent): raised when a map view has opened.
using ArcGIS.Core.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class MapViewInitializedEvent
    {
        private static readonly MapEvent<MapViewEventArgs> _event = new MapEvent<MapViewEventArgs>();

        public static SubscriptionToken Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive = false) => _event.Subscribe(action);

        public static void Unsubscribe(Action<MapViewEventArgs> action) => _event.Unsubscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(MapViewEventArgs args) => _event.Publish(args);
    }
}
