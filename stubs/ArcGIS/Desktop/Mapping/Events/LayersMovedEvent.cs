// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.LayersMovedEvent): layers moved in a map. Subscribers are
// called on the publishing thread.
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class LayersMovedEvent
    {
        private static readonly EventSubscribers<LayerEventsArgs> _subscribers = new EventSubscribers<LayerEventsArgs>();

        public static void Subscribe(Action<LayerEventsArgs> action) => _subscribers.Subscribe(action);

        public static void Publish(LayerEventsArgs args) => _subscribers.Publish(args);
    }
}
