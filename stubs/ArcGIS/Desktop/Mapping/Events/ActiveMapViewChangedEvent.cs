// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.ActiveMapViewChangedEvent):
// another map view became the active one. Subscribers are called on the publishing thread.
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class ActiveMapViewChangedEvent
    {
        private static readonly EventSubscribers<ActiveMapViewChangedEventArgs> _subscribers = new EventSubscribers<ActiveMapViewChangedEventArgs>();

        public static void Subscribe(Action<ActiveMapViewChangedEventArgs> action) => _subscribers.Subscribe(action);

        /// <summary>The stand-in keeps every subscriber alive, so keepSubscriberAlive changes nothing.</summary>
        public static void Subscribe(Action<ActiveMapViewChangedEventArgs> action, bool keepSubscriberAlive) => _subscribers.Subscribe(action);

        public static void Unsubscribe(Action<ActiveMapViewChangedEventArgs> action) => _subscribers.Unsubscribe(action);

        public static void Publish(ActiveMapViewChangedEventArgs args) => _subscribers.Publish(args);
    }
}
