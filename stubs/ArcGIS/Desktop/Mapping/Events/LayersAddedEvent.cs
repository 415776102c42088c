// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.LayersAddedEvent): layers were added to a map. Subscribers are
// called on the publishing thread.
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class LayersAddedEvent
    {
        private static readonly EventSubscribers<LayerEventsArgs> _subscribers = new EventSubscribers<LayerEventsArgs>();

        public static void Subscribe(Action<LayerEventsArgs> action) => _subscribers.Subscribe(action);

        public static void Publish(LayerEventsArgs args) => _subscribers.Publish(args);

        /// <summary>The stand-in keeps every subscriber alive, so keepSubscriberAlive changes nothing.</summary>
        public static void Subscribe(Action<LayerEventsArgs> action, bool keepSubscriberAlive) => _subscribers.Subscribe(action);

        public static void Unsubscribe(Action<LayerEventsArgs> action) => _subscribers.Unsubscribe(action);
    }
}
