namespace Cyvelio
{
    /// <summary>
    /// A layer of 2D seismic lines: roots the leaf list of its lines and offers zoom,
    /// enable/disable, colour legend, axis and settings menus.
    /// </summary>
    internal class Seismic2DLayerItem : TocItemCommon
    {
        public Seismic2DLayerItem(TOCViewModel model, WPFContentItem item) : base(model, item)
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
