/*
 * Models a table node in the contents tree whose children are log groups, and whose groups hold
 * curves. Both levels are read first from the model's cached FileItems, matched by ParentId. They
 * are fetched from AGSProvider only when nothing is cached. Fresh items take their checked state
 * from what the model already holds, so a rebuild keeps earlier selections.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace Cyvelio
{
    internal class AGSLocaTableItem : TocItemCommon
    {
        public AGSLocaTableItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
        public override bool CanBeLeafItemRoot()
        {
            return true;
        }
        public override bool IsDisplayedInTreeView => true;
        public override bool IsTreeExpandable => true;
        public override string IconUri => _polygonIconUri;
        public override bool MenuZoomTo => true;
        public override bool MenuUseSpatialRef => true;
        public override bool MenuEnableDisable => true;
        /// <summary>
        /// While this is null, uncached groups and curves come back as empty lists.
        /// </summary>
        IAGSLogDataProvider AGSProvider_;
        public IAGSLogDataProvider AGSProvider
        {
            get => AGSProvider_;
            set => SetProperty(ref AGSProvider_, value, () => AGSProvider);
        }

        /// <summary>
        /// Example: if FileItems holds two AGSLOGTABLE entries whose ParentId is this Id, those two
        /// are returned with their own IsChecked and the provider is not asked.
        /// </summary>
        public override List<TOCLeafItem> GetLeafItemsSync()
        {
            var cached = model.FileItems
                .Where(item => item.GetContentItemType() == ContentItemType.AGSLOGTABLE && item.ParentId == Id)
                .ToList();

            if (cached.Count > 0)
            {
                return cached.Select(item => TOCLeafItem.Create(model, this, item.Name, Id,
                    ContentItemType.AGSLOGTABLE, item.IsChecked)).ToList();
            }

            if (AGSProvider == null)
                return new List<TOCLeafItem>();

            // Runs the provider call on QueuedTask and waits on both tasks, so this method blocks
            // its caller until the group names arrive.
            var groupNames = QueuedTask.Run(() => AGSProvider.GetGroupNames().Result).Result;

            var result = groupNames.Select(gn =>
                TOCLeafItem.Create(model, this, gn, Id, ContentItemType.AGSLOGTABLE)).ToList();

            // A provider group whose name appears among the model's distinct checked sub-children
            // is marked checked; the rest keep the state Create gave them.
            var checkedItems = model.GetDistinctCheckedSubChildren(this, ContentItemType.AGSLOGTABLE);

            foreach (var item in result)
            {
                if (checkedItems.Contains(item.Name))
                {
                    item.IsChecked = true;
                }
            }

            return result;
        }

        /// <summary>
        /// A cached group that has no AGSLOGCURVE children falls through to the provider, the same
        /// as a group that is not cached.
        /// </summary>
        public override async Task<List<TOCLeafItem>> GetLeafDetailItems(TOCLeafItem logTableItem)
        {
            string logTableName = logTableItem.Name;

            var groupedTableItem = model.FileItems.FirstOrDefault(item =>
                item.GetContentItemType() == ContentItemType.AGSLOGTABLE &&
                item.ParentId == Id &&
                item.Name == logTableName);

            if (groupedTableItem != null)
            {
                var cachedCurves = model.FileItems.Where(item =>
                    item.GetContentItemType() == ContentItemType.AGSLOGCURVE &&
                    item.ParentId == groupedTableItem.Id).ToList();

                if (cachedCurves.Count > 0)
                {
                    return cachedCurves.Select(item => TOCLeafItem.Create(model, logTableItem, item.Name,
                        logTableItem.Id, ContentItemType.AGSLOGCURVE, item.IsChecked)).ToList();
                }
            }

            if (AGSProvider == null)
                return new List<TOCLeafItem>();

            // Item1 of each header tuple becomes the curve name; after ConfigureAwait(false) the
            // rest need not resume on the caller's context.
            var headerNames = (await AGSProvider.GetHeaders(logTableName).ConfigureAwait(false))
                .Select(h => h.Item1)
                .ToList();

            var list = headerNames.Select(headerName =>
                TOCLeafItem.Create(model, logTableItem, headerName, logTableItem.Id, ContentItemType.AGSLOGCURVE))
                    .ToList();

            // Checked state is matched by name alone, against curves anywhere under this item, so
            // a fresh curve takes the state of the first same-named curve Find hits, even one
            // under another group.
            var checkedChildren = model.FileItems.Where(item =>
                item.GetContentItemType() == ContentItemType.AGSLOGCURVE &&
                model.DescendsFrom(this, item)).ToList();

            foreach (var header in list)
            {
                var match = checkedChildren.Find(curve => curve.Name == header.Name);
                if (match != null)
                {
                    header.IsChecked = match.IsChecked;
                }
            }

            return list;
        }

        /// <summary>
        /// Every child named groupName is searched; in each, only the first sub-child named
        /// curveName changes, and no match changes nothing.
        /// </summary>
        public void SetCurveCheckState(string groupName, string curveName, bool isChecked)
        {
            foreach (var child in Children)
            {
                if (child.Name == groupName)
                {
                    foreach (var subChild in child.Children)
                    {
                        if (subChild.Name == curveName)
                        {
                            subChild.IsChecked = isChecked;
                            break;
                        }
                    }
                }
            }
        }

        public override bool HasLeafDetails() => true;
    }
}
