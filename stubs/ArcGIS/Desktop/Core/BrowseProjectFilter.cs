// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.BrowseProjectFilter): which items a
// browse dialog offers, named by a DAML filter id.
namespace ArcGIS.Desktop.Core
{
    public class BrowseProjectFilter
    {
        public BrowseProjectFilter(string filterId) { FilterId = filterId; }

        public string FilterId { get; }
    

        /// <summary>The filter the host registers under this DAML id.</summary>
        public static BrowseProjectFilter GetFilter(string filterId) => new BrowseProjectFilter(filterId);

        /// <summary>The filter's name in the dialog's filter list.</summary>
        public string Name { get; set; }
}
}
