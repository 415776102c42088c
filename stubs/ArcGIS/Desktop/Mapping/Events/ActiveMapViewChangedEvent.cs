// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.ActiveMapViewChangedEvent): raised when another map view becomes the active one.
using ArcGIS.Core.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class ActiveMapViewChangedEvent
    {
        private static readonly MapEvent<ActiveMapViewChangedEventArgs> _event = new MapEvent<ActiveMapViewChangedEventArgs>();

        public static SubscriptionToken Subscribe(Action<ActiveMapViewChangedEventArgs> action, bool keepSubscriberAlive = false) => _event.Subscribe(action);

        public static void Unsubscribe(Action<ActiveMapViewChangedEventArgs> action) => _event.Unsubscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(ActiveMapViewChangedEventArgs args) => _event.Publish(args);
    }
}
