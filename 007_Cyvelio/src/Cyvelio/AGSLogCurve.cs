/*
 * Tree item for a log curve, adding no overrides.
 */
namespace Cyvelio
{
    internal class AGSLogCurve : TocItemCommon
    {
        public AGSLogCurve(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
    }
}
