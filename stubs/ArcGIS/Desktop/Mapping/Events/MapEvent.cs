// Stand-in for the ArcGIS Pro host SDK: the subscriber list behind each static map event class of
// ArcGIS.Desktop.Mapping.Events. Subscribers are called on the publishing thread; an event only
// reports what the host has done, so a subscriber that fails is reported and the others still run.
using System.Collections.Generic;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Framework;

namespace ArcGIS.Desktop.Mapping.Events
{
    internal sealed class MapEvent<T>
    {
        private readonly List<Action<T>> _subscribers = new List<Action<T>>();

        public MapEvent()
        {
            AddInHost.Unloading += () => { lock (_subscribers) _subscribers.Clear(); };
        }

        public SubscriptionToken Subscribe(Action<T> action)
        {
            lock (_subscribers)
                _subscribers.Add(action);
            return new SubscriptionToken(() => Unsubscribe(action));
        }

        public void Unsubscribe(Action<T> action)
        {
            lock (_subscribers)
                _subscribers.Remove(action);
        }

        public void Publish(T args)
        {
            List<Action<T>> copy;
            lock (_subscribers)
                copy = _subscribers.ToList();
            foreach (var action in copy)
            {
                try
                {
                    action(args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"{typeof(T).Name} subscriber {action.Method.DeclaringType?.Name}.{action.Method.Name} failed: {e.GetBaseException().Message}");
                }
            }
        }
    }
}
