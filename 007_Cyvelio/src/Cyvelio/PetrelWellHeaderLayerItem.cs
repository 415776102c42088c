/*
 * A well header layer node, shown with the polygon icon, that roots leaf items built by the shared
 * TOCViewModel.BuildLogTableLeafItems, the same helper WellHeaderLayerItem uses. Unlike that class
 * it reports no leaf details and overrides no detail lookup. It offers zoom, enable/disable,
 * spatial reference and settings menu entries.
 */
using System.Collections.Generic;

namespace Cyvelio
{
    internal class PetrelWellHeaderLayerItem : TocItemCommon
    {
        public PetrelWellHeaderLayerItem(TOCViewModel model, WPFContentItem item) : base(model, item) { }

        public override bool HasLeafDetails() => false;
        public override bool CanBeLeafItemRoot()
        {
            return true;
        }
        public override bool IsTreeExpandable => true;
        public override string IconUri => _polygonIconUri;
        public override bool MenuZoomTo => true;
        public override bool MenuEnableDisable => true;
        public override bool MenuUseSpatialRef => true;
        public override bool MenuSettings => true;

        public override List<TOCLeafItem> GetLeafItemsSync()
        {
            return TOCViewModel.BuildLogTableLeafItems(model, this);
        }

        public override bool IsDisplayedInTreeView => true;
    }
}
