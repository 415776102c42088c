// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events LayersAddedEvent,
// LayersRemovedEvent): raised when layers are added to or removed from a map.
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public class LayerEventsArgs : EventArgs
    {
        internal LayerEventsArgs(IEnumerable<Layer> layers) { Layers = layers.ToList(); }

        public IReadOnlyList<Layer> Layers { get; }
    }

    public static class LayersAddedEvent
    {
        private static readonly EventSubscribers<LayerEventsArgs> _subscribers = new();

        public static SubscriptionToken Subscribe(Action<LayerEventsArgs> action, bool keepSubscriberAlive = false)
        {
            _subscribers.Subscribe(action);
            return new SubscriptionToken();
        }

        internal static void Publish(LayerEventsArgs args) => _subscribers.Publish(args);
    }

    public static class LayersRemovedEvent
    {
        private static readonly EventSubscribers<LayerEventsArgs> _subscribers = new();

        public static SubscriptionToken Subscribe(Action<LayerEventsArgs> action, bool keepSubscriberAlive = false)
        {
            _subscribers.Subscribe(action);
            return new SubscriptionToken();
        }

        internal static void Publish(LayerEventsArgs args) => _subscribers.Publish(args);
    }
}
