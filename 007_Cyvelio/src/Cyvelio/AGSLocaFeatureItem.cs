/*
 * A feature item shown in the tree view, offering zoom-to and reporting that it has leaf details.
 */
namespace Cyvelio
{
    internal class AGSLocaFeatureItem : FeatureItem
    {
        public AGSLocaFeatureItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
        public override bool HasLeafDetails() => true;
        public override bool IsDisplayedInTreeView => true;
        public override bool MenuZoomTo => true;
    }
}
