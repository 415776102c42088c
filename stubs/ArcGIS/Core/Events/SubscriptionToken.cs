// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Events.SubscriptionToken): what an event
// subscription returns.
namespace ArcGIS.Core.Events
{
    public class SubscriptionToken
    {
        internal SubscriptionToken() { }

        private Action _unsubscribe;

        internal SubscriptionToken(Action unsubscribe) { _unsubscribe = unsubscribe; }

        internal void Unsubscribe() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
    }
}
