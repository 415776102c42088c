// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Events.SubscriptionToken): what a Subscribe
// hands back; unsubscribing with it removes that subscription.
namespace ArcGIS.Core.Events
{
    public sealed class SubscriptionToken
    {
        private Action _unsubscribe;

        internal SubscriptionToken(Action unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        internal void Unsubscribe()
        {
            Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
        }
    }
}
