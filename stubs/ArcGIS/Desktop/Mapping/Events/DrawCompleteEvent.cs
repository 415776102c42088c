// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.DrawCompleteEvent): raised when a map view has drawn; the stand-in host draws nothing, so it raises none.
using ArcGIS.Core.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class DrawCompleteEvent
    {
        private static readonly MapEvent<MapViewEventArgs> _event = new MapEvent<MapViewEventArgs>();

        public static SubscriptionToken Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive = false) => _event.Subscribe(action);

        public static void Unsubscribe(Action<MapViewEventArgs> action) => _event.Unsubscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(MapViewEventArgs args) => _event.Publish(args);
    }
}
