/*
 * Tree item for a log, adding no overrides.
 */
namespace Cyvelio
{
    internal class AGSLogItem : TocItemCommon
    {
        public AGSLogItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
    }
}
