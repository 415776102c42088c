// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Events.SubscriptionToken): what an event
// subscription returns.
namespace ArcGIS.Core.Events
{
    public class SubscriptionToken
    {
        internal SubscriptionToken() { }
    }
}
