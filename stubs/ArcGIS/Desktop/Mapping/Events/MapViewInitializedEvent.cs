// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapViewInitializedEvent): a
// map view finished opening. Subscribers are called on the publishing thread.
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class MapViewInitializedEvent
    {
        private static readonly EventSubscribers<MapViewEventArgs> _subscribers = new EventSubscribers<MapViewEventArgs>();

        public static void Subscribe(Action<MapViewEventArgs> action) => _subscribers.Subscribe(action);

        public static void Publish(MapViewEventArgs args) => _subscribers.Publish(args);

        /// <summary>The stand-in keeps every subscriber alive, so keepSubscriberAlive changes nothing.</summary>
        public static void Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive) => _subscribers.Subscribe(action);

        public static void Unsubscribe(Action<MapViewEventArgs> action) => _subscribers.Unsubscribe(action);
    }
}
