// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Catalog.OpenItemDialog): the host's
// browse dialog. The stand-in host shows no dialogs: it returns its default, as if cancelled,
// with no items chosen.
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Catalog
{
    public class OpenItemDialog
    {
        public string Title { get; set; }
        public bool MultiSelect { get; set; }
        public BrowseProjectFilter BrowseFilter { get; set; }
        public IEnumerable<Item> Items { get; private set; } = Array.Empty<Item>();

        public bool? ShowDialog() => false;
    }
}
