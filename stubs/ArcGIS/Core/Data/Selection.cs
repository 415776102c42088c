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
        public RowCursor Search(QueryFilter queryFilter = null, bool useRecyclingCursor = true) => _table.Search(queryFilter, _ids);

        public void Dispose()
        {
        }
    }
}
