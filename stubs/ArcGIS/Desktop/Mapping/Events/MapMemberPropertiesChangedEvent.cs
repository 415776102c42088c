// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapMemberPropertiesChangedEvent): raised when a layer's properties (here: its name) change.
using ArcGIS.Core.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class MapMemberPropertiesChangedEvent
    {
        private static readonly MapEvent<MapMemberPropertiesChangedEventArgs> _event = new MapEvent<MapMemberPropertiesChangedEventArgs>();

        public static SubscriptionToken Subscribe(Action<MapMemberPropertiesChangedEventArgs> action, bool keepSubscriberAlive = false) => _event.Subscribe(action);

        public static void Unsubscribe(Action<MapMemberPropertiesChangedEventArgs> action) => _event.Unsubscribe(action);

        public static void Unsubscribe(SubscriptionToken token) => token?.Unsubscribe();

        public static void Publish(MapMemberPropertiesChangedEventArgs args) => _event.Publish(args);
    }
}
