// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Catalog.OpenItemDialog, BrowseProjectFilter,
// ItemFilters): the dialog that browses for items. Nobody answers a dialog in the stand-in host,
// so it returns its default: cancelled, with no items.
using System.Collections.Generic;
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Catalog
{
    public class OpenItemDialog
    {
        public string Title { get; set; }
        public bool MultiSelect { get; set; }
        public string Filter { get; set; }
        public BrowseProjectFilter BrowseFilter { get; set; }
        public string InitialLocation { get; set; }

        public IEnumerable<Item> Items { get; private set; } = new List<Item>();

        public bool? ShowDialog()
        {
            Console.WriteLine($"[OpenItemDialog] {Title}: cancelled");
            Items = new List<Item>();
            return false;
        }
    }

    public class BrowseProjectFilter
    {
        private readonly List<BrowseProjectFilter> _filters = new List<BrowseProjectFilter>();

        public BrowseProjectFilter()
        {
        }

        public BrowseProjectFilter(string filterID)
        {
            FilterID = filterID;
        }

        public string FilterID { get; }

        public IReadOnlyList<BrowseProjectFilter> Filters => _filters;

        public void AddFilter(BrowseProjectFilter filter) => _filters.Add(filter);
    }

    public static class ItemFilters
    {
        public const string GeodatabaseItems_All = "esri_browseDialogFilters_geodatabaseItems_all";
    }
}
