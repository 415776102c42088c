/*
 * A borehole node shown in the tree view with zoom-to and axis menu entries.
 */
namespace Cyvelio
{
    internal class PetrelBoreholeItem : TocItemCommon
    {
        public PetrelBoreholeItem(TOCViewModel model, WPFContentItem item) : base(model, item) { }
        public override bool IsDisplayedInTreeView => true;
        public override bool MenuZoomTo => true;
        public override bool MenuAxis => true;
    }
}
