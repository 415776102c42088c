/*
 * A well header feature item shown as an expandable tree entry that offers a zoom-to menu entry.
 */
namespace Cyvelio
{
    internal class PetrelWellHeaderFeatureItem : FeatureItem
    {
        public PetrelWellHeaderFeatureItem(TOCViewModel model, WPFContentItem item) : base(model, item) { }
        public override bool IsDisplayedInTreeView => true;
        public override bool IsTreeExpandable => true;
        public override bool MenuZoomTo => true;
    }
}
