// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.DrawCompleteEvent): a map
// view finished drawing. Subscribers are called on the publishing thread.
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    public static class DrawCompleteEvent
    {
        private static readonly EventSubscribers<MapViewEventArgs> _subscribers = new EventSubscribers<MapViewEventArgs>();

        /// <param name="keepSubscriberAlive">the host holds subscribers weakly unless this is set; the stand-in holds them all.</param>
        public static SubscriptionToken Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive = false)
        {
            _subscribers.Subscribe(action);
            return new SubscriptionToken();
        }

        public static void Publish(MapViewEventArgs args) => _subscribers.Publish(args);
    }
}
