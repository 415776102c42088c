/*
 * A well top node that is shown in the tree view.
 */
namespace Cyvelio
{
    internal class PetrelWellTopItem : TocItemCommon
    {
        public PetrelWellTopItem(TOCViewModel model, WPFContentItem item) : base(model, item) { }
        public override bool IsDisplayedInTreeView => true;
    }
}
