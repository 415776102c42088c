// Stand-in for the ArcGIS Pro host SDK: the subscriber list behind each static map event class of
// ArcGIS.Desktop.Mapping.Events. Subscribers are called on the publishing thread.
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework.Events;

namespace ArcGIS.Desktop.Mapping.Events
{
    internal sealed class MapEvent<T>
    {
        private readonly EventSubscribers<T> _subscribers = new EventSubscribers<T>();

        public SubscriptionToken Subscribe(Action<T> action)
        {
            _subscribers.Subscribe(action);
            return new SubscriptionToken(() => _subscribers.Unsubscribe(action));
        }

        public void Unsubscribe(Action<T> action) => _subscribers.Unsubscribe(action);

        public void Publish(T args) => _subscribers.Publish(args);
    }
}
