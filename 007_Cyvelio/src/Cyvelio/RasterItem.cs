using System.Collections.Generic;

namespace Cyvelio
{
    /// <summary>
    /// A raster or image service layer. Its leaf list holds the raster itself, so that it can be
    /// ticked in the log viewer too.
    /// </summary>
    internal class RasterItem : TocItemCommon
    {
        public RasterItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }

        public override bool CanBeLeafItemRoot()
        {
            return true;
        }

        public override List<TOCLeafItem> GetLeafItemsSync()
        {
            return new List<TOCLeafItem> { TOCLeafItem.Create(model, this, Name, Id, ContentItemType.RASTERLAYER, IsChecked) };
        }

        public override bool IsDisplayedInTreeView => true;
        public override bool MenuZoomTo => true;
        public override bool MenuColorLegend => true;
        public override bool MenuSettings => true;
    }
}
