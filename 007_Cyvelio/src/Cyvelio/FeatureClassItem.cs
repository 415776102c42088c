/*
 * A feature class node shown in the tree view that can root leaf items and turns on zoom,
 * enable/disable, color legend, axis and settings menu entries.
 */
namespace Cyvelio
{
    internal class FeatureClassItem : TocItemCommon
    {
        public FeatureClassItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
        public override bool CanBeLeafItemRoot()
        {
            return true;
        }
        public override bool IsDisplayedInTreeView => true;
        public override bool MenuZoomTo => true;
        public override bool MenuEnableDisable => true;
        public override bool MenuColorLegend => true;
        public override bool MenuAxis => true;
        public override bool MenuSettings => true;
    }
}
