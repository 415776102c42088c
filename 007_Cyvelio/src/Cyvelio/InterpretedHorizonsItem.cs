/*
 * An interpreted horizons node shown in the tree that can root leaf items and turns on zoom,
 * enable/disable, interpret horizon and settings menu entries.
 */
namespace Cyvelio
{
    internal class InterpretedHorizonsItem : TocItemCommon
    {
        public InterpretedHorizonsItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
        public override bool CanBeLeafItemRoot()
        {
            return true;
        }

        public override bool IsDisplayedInTreeView => true;
        public override bool MenuZoomTo => true;
        public override bool MenuEnableDisable => true;
        public override bool MenuInterpretHorizon => true;
        public override bool MenuSettings => true;
    }
}
