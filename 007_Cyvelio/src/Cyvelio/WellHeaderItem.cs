/*
 * A well header feature item shown in the tree view with zoom-to.
 */
namespace Cyvelio
{
    internal class WellHeaderItem : FeatureItem
    {
        public WellHeaderItem(TOCViewModel model, WPFContentItem item) : base(model, item) { }
        public override bool IsDisplayedInTreeView => true;
        public override bool MenuZoomTo => true;
    }
}
