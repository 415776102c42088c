// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Catalog.BrowseProjectFilter): which items
// a browse dialog offers, named by a DAML filter id.
namespace ArcGIS.Desktop.Catalog
{
    public class BrowseProjectFilter
    {
        public BrowseProjectFilter(string filterName)
        {
            Name = filterName;
        }

        public string Name { get; }
    }
}
