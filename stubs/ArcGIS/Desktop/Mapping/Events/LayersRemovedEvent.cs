// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.LayersRemovedEvent): raised when layers are removed from a map.
using ArcGIS.Core.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class LayersRemovedEvent
    {
        private static readonly MapEvent<LayerEventsArgs> _event = new MapEvent<LayerEventsArgs>();

        public static SubscriptionToken Subscribe(Action<LayerEventsArgs> action, bool keepSubscriberAlive = false) => _event.Subscribe(action);

        public static void Unsubscribe(Action<LayerEventsArgs> action) => _event.Unsubscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(LayerEventsArgs args) => _event.Publish(args);
    }
}
