// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Data.Selection): a set of object ids of one
// table.
using System.Collections.Generic;

namespace ArcGIS.Core.Data
{
    public sealed class Selection : IDisposable
    {
        private readonly Table _table;
        private readonly IReadOnlyList<long> _ids;

        internal Selection(Table table, IReadOnlyList<long> ids)
        {
            _table = table;
            _ids = ids;
        }

        public IReadOnlyList<long> GetObjectIDs() => _ids;

        public int GetCount() => _ids.Count;

        /// <summary>The selected rows the filter also finds; an empty selection finds none.</summary>
        public RowCursor Search(QueryFilter queryFilter = null, bool useRecyclingCursor = true)
        {
            var ids = queryFilter?.ObjectIDs is { Count: > 0 } wanted ? _ids.Intersect(wanted).ToList() : _ids.ToList();
            var filter = queryFilter is SpatialQueryFilter sf
                ? new SpatialQueryFilter { WhereClause = sf.WhereClause, SubFields = sf.SubFields, OutputSpatialReference = sf.OutputSpatialReference, FilterGeometry = sf.FilterGeometry, SpatialRelationship = sf.SpatialRelationship }
                : new QueryFilter { WhereClause = queryFilter?.WhereClause ?? "", SubFields = queryFilter?.SubFields ?? "*", OutputSpatialReference = queryFilter?.OutputSpatialReference };
            // An empty id list would select every row, so a selection with none selects a
            // row id that no table hands out.
            filter.ObjectIDs = ids.Count > 0 ? ids : new List<long> { long.MinValue };
            return _table.Search(filter, useRecyclingCursor);
        }

        public void Dispose()
        {
        }
    }
}
