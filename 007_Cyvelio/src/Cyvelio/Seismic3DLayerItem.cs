namespace Cyvelio
{
    /// <summary>
    /// A layer of 3D seismic volumes: roots the leaf list of its volumes and offers zoom,
    /// enable/disable, colour legend, axis and settings menus.
    /// </summary>
    internal class Seismic3DLayerItem : TocItemCommon
    {
        public Seismic3DLayerItem(TOCViewModel model, WPFContentItem item) : base(model, item)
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
