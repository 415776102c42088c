/*
 * A well header layer node whose leaves come from TOCViewModel.BuildLogTableLeafItems and whose
 * leaf details are curves read from the model's descendants rather than fetched from a provider.
 * Detail lookup runs synchronously and returns completed tasks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{
    internal class WellHeaderLayerItem : TocItemCommon
    {
        public WellHeaderLayerItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
        public override bool HasLeafDetails() => true;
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

        /// <summary>
        /// Finds the AGSLOGTABLE descendant named like logTableItem and returns the AGSLOGCURVE
        /// items among its descendants, each keeping its IsChecked and attached to logTableItem and
        /// its Id. If no table matches, an empty list is returned; if several match, only the first
        /// one's curves are used.
        /// </summary>
        public override Task<List<TOCLeafItem>> GetLeafDetailItems(TOCLeafItem logTableItem)
        {
            string logTableName = logTableItem.Name;

            var matchingDescendants = model.GetAllDescendants(this)
                .Where(item => item.GetContentItemType() == ContentItemType.AGSLOGTABLE && item.Name == logTableName);

            if (matchingDescendants.Count() == 0)
                return Task.FromResult(new List<TOCLeafItem>());

            var logTableDescendant = matchingDescendants.First();

            var curves = model.GetAllDescendants(logTableDescendant)
                .Where(item => item.GetContentItemType() == ContentItemType.AGSLOGCURVE)
                .Select(curve => TOCLeafItem.Create(model, logTableItem, curve.Name, logTableItem.Id,
                    ContentItemType.AGSLOGCURVE, curve.IsChecked)).ToList();

            return Task.FromResult(curves);
        }

        public override bool IsDisplayedInTreeView => true;
    }
}
