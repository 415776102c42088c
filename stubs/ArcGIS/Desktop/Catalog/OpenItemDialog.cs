// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Catalog.OpenItemDialog): the browse dialog.
// Nobody answers a dialog in the stand-in host, so it returns its default: cancelled, no items.
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Catalog
{
    public class OpenItemDialog
    {
        public string Title { get; set; }

        public bool MultiSelect { get; set; }

        public BrowseProjectFilter BrowseFilter { get; set; }

        public IReadOnlyList<Item> Items { get; private set; } = Array.Empty<Item>();

        public bool? ShowDialog()
        {
            Console.WriteLine($"[OpenItemDialog] {Title}: cancelled");
            return false;
        }
    }
}
