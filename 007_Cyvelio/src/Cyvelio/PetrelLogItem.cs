/*
 * A log node shown as an expandable tree entry with a zoom-to menu entry.
 */
namespace Cyvelio
{
    internal class PetrelLogItem : TocItemCommon
    {
        public PetrelLogItem(TOCViewModel model, WPFContentItem item) : base(model, item) { }
        public override bool IsDisplayedInTreeView => true;
        public override bool IsTreeExpandable => true;
        public override bool MenuZoomTo => true;
    }
}
