// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapPropertyChangedEvent):
// raised when a map's properties change, e.g. it is renamed. The stand-in host renames no maps.
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapPropertyChangedEventArgs : EventArgs
    {
        internal MapPropertyChangedEventArgs(IEnumerable<Map> maps) { Maps = maps.ToList(); }

        public IReadOnlyList<Map> Maps { get; }
    }

    public static class MapPropertyChangedEvent
    {
        private static readonly EventSubscribers<MapPropertyChangedEventArgs> _subscribers = new();

        public static SubscriptionToken Subscribe(Action<MapPropertyChangedEventArgs> action, bool keepSubscriberAlive = false)
        {
            _subscribers.Subscribe(action);
            return new SubscriptionToken();
        }
    }
}
