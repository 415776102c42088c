// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.BrowseProjectFilter): which items a
// browse dialog offers, named by a DAML filter id.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Core
{
    public class BrowseProjectFilter
    {
        public BrowseProjectFilter(string filterId) { FilterId = filterId; }

        public string FilterId { get; }

        /// <summary>An empty filter that the filters added to it make up.</summary>
        public BrowseProjectFilter() { }

        /// <summary>The filters combined in this one.</summary>
        internal List<BrowseProjectFilter> Filters { get; } = new List<BrowseProjectFilter>();

        public void AddFilter(BrowseProjectFilter filter) => Filters.Add(filter);

        public string Name { get; set; }

        /// <summary>The filter offers files of the file system rather than project items.</summary>
        public bool BrowsingFilesMode { get; set; }

        /// <summary>The files offered in browsing-files mode, e.g. *.tif.</summary>
        public string FileExtension { get; set; }

        /// <summary>The filter the host registers under this DAML id.</summary>
        public static BrowseProjectFilter GetFilter(string filterId) => new BrowseProjectFilter(filterId);
    }
}
