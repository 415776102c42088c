// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.BrowseProjectFilter): which items a
// browse dialog offers, named by a DAML filter id.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Core
{
    public class BrowseProjectFilter
    {
        public BrowseProjectFilter(string filterId) { FilterId = filterId; }

        public string FilterId { get; }

        private readonly List<BrowseProjectFilter> _filters = new List<BrowseProjectFilter>();

        /// <summary>The filters combined with this one.</summary>
        public IReadOnlyList<BrowseProjectFilter> Filters => _filters;

        public void AddFilter(BrowseProjectFilter filter) => _filters.Add(filter);
    }
}
