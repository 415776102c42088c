// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.BrowseProjectFilter): which items a
// browse dialog offers, named by a DAML filter id.
namespace ArcGIS.Desktop.Core
{
    public class BrowseProjectFilter
    {
        public BrowseProjectFilter(string filterId) { FilterId = filterId; }

        public string FilterId { get; }
    }
}
