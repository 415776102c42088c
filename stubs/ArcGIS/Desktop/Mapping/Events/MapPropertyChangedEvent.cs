// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapPropertyChangedEvent):
// raised when a map's properties (its name) change. Subscribers are called on the publishing thread.
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class MapPropertyChangedEvent
    {
        private static readonly EventSubscribers<MapPropertyChangedEventArgs> _subscribers = new EventSubscribers<MapPropertyChangedEventArgs>();

        public static SubscriptionToken Subscribe(Action<MapPropertyChangedEventArgs> action, bool keepSubscriberAlive = false)
        {
            _subscribers.Subscribe(action);
            return new SubscriptionToken();
        }

        public static void Unsubscribe(Action<MapPropertyChangedEventArgs> action) => _subscribers.Unsubscribe(action);

        public static void Publish(MapPropertyChangedEventArgs args) => _subscribers.Publish(args);
    }
}
