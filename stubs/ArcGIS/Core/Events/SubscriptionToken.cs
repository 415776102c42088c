// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Events.SubscriptionToken): the handle an
// event subscription hands back, which unsubscribes it.
namespace ArcGIS.Core.Events
{
    public class SubscriptionToken
    {
    }
}
