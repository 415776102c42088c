// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Data rows, buffers, cursors and query
// filters): a row is a copy of the stored values that Store() writes back.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    public enum SpatialRelationship { Undefined, Unknown, Intersects, EnvelopeIntersects, IndexIntersects, Touches, Overlaps, Crosses, Within, Contains, Relation }

    public class QueryFilter
    {
        public string WhereClause { get; set; } = "";
        /// <summary>
        /// The stub ignores SubFields, so every row comes back with all its fields, whereas the SDK
        /// fetches only the fields listed.
        /// </summary>
        public string SubFields { get; set; } = "*";
        public IReadOnlyList<long> ObjectIDs { get; set; }
        public SpatialReference OutputSpatialReference { get; set; }
    }

    public sealed class SpatialQueryFilter : QueryFilter
    {
        public Geometry.Geometry FilterGeometry { get; set; }
        public SpatialRelationship SpatialRelationship { get; set; } = SpatialRelationship.Intersects;

        internal bool Matches(Geometry.Geometry shape, SpatialReference tableSr)
        {
            if (FilterGeometry == null) return true;
            if (shape == null || shape.IsEmpty) return false;
            var filter = FilterGeometry;
            if (filter.SpatialReference != null && tableSr != null && !filter.SpatialReference.IsEqual(tableSr))
            {
                filter = GeometryEngine.Instance.Project(filter, tableSr);
            }
            var e = GeometryEngine.Instance;
            // Relation, Undefined and Unknown all fall back to Intersects here, whereas the SDK
            // evaluates Relation from the filter's SpatialRelationshipDescription.
            return SpatialRelationship switch
            {
                SpatialRelationship.EnvelopeIntersects or SpatialRelationship.IndexIntersects => e.Intersects(filter.Extent, shape.Extent),
                SpatialRelationship.Touches => e.Touches(filter, shape),
                SpatialRelationship.Overlaps => e.Overlaps(filter, shape),
                SpatialRelationship.Crosses => e.Crosses(filter, shape),
                // Within: the feature lies within the filter geometry; Contains: the feature contains it.
                SpatialRelationship.Within => e.Within(shape, filter),
                SpatialRelationship.Contains => e.Contains(shape, filter),
                _ => e.Intersects(filter, shape),
            };
        }
    }

    public class Row : IDisposable
    {
        internal readonly Table Owner;
        internal readonly object[] Values;
        private readonly long _oid;

        internal Row(Table owner, long oid, object[] values) { Owner = owner; _oid = oid; Values = values; }

        public object this[int index]
        {
            get => Values[index];
            set => Values[index] = TableStore.Coerce(Owner.StoreTable.Fields[index], value);
        }

        public object this[string fieldName]
        {
            get => this[Owner.StoreTable.FieldIndex(fieldName)];
            set => this[Owner.StoreTable.FieldIndex(fieldName)] = value;
        }

        public int FindField(string fieldName) => Owner.StoreTable.FindField(fieldName);
        public IEnumerable<Field> GetFields() => Owner.StoreTable.Fields.AsReadOnly();
        public long GetObjectID() => _oid;

        public void Store()
        {
            Owner.StoreTable.Put(Values, _oid);
        }

        /// <summary>
        /// Disposing does nothing in this stub, whereas the SDK's Row releases the underlying row
        /// it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Feature : Row
    {
        private readonly SpatialReference _outputSr;

        internal Feature(Table owner, long oid, object[] values, SpatialReference outputSr) : base(owner, oid, values) { _outputSr = outputSr; }

        public FeatureClass GetTable() => (FeatureClass)Owner;

        /// <summary>The stored shape, projected when the search asked for an output spatial reference.</summary>
        public Geometry.Geometry GetShape()
        {
            var shape = Values[Owner.StoreTable.ShapeIndex] as Geometry.Geometry;
            if (shape != null && _outputSr != null && shape.SpatialReference != null && !shape.SpatialReference.IsEqual(_outputSr))
            {
                return GeometryEngine.Instance.Project(shape, _outputSr);
            }
            return shape;
        }

        public void SetShape(Geometry.Geometry geometry) => this[Owner.StoreTable.ShapeIndex] = geometry;

        public void AddAttachment(Attachment attachment)
        {
            var store = Owner.StoreTable;
            lock (store.Attachments)
            {
                if (!store.Attachments.TryGetValue(GetObjectID(), out var list)) store.Attachments[GetObjectID()] = list = new();
                list.Add(attachment);
            }
        }

        /// <summary>The attachments stored with this feature.</summary>
        public IReadOnlyList<Attachment> GetAttachments()
        {
            var store = Owner.StoreTable;
            lock (store.Attachments)
                return store.Attachments.TryGetValue(GetObjectID(), out var list) ? list.ToList() : new List<Attachment>();
        }
    }

    public sealed class Attachment
    {
        public Attachment(string name, string contentType, System.IO.MemoryStream data) { Name = name; ContentType = contentType; Data = data; }
        public string Name { get; }
        public string ContentType { get; }
        public System.IO.MemoryStream Data { get; }
    }

    public sealed class RowBuffer : IDisposable
    {
        private readonly TableStore _table;
        internal readonly object[] Values;

        internal RowBuffer(TableStore table, object[] values) { _table = table; Values = values; }

        public object this[int index]
        {
            get => Values[index];
            set => Values[index] = TableStore.Coerce(_table.Fields[index], value);
        }

        public object this[string fieldName]
        {
            get => this[_table.FieldIndex(fieldName)];
            set => this[_table.FieldIndex(fieldName)] = value;
        }

        public int FindField(string fieldName) => _table.FindField(fieldName);
        public void Dispose() { }
    }

    public sealed class RowCursor : IDisposable
    {
        private readonly TableStore _table;
        private readonly IEnumerator<Row> _rows;

        internal RowCursor(TableStore table, IEnumerable<Row> rows) { _table = table; _rows = rows.GetEnumerator(); }
        public Row Current { get; private set; }

        public bool MoveNext()
        {
            bool more = _rows.MoveNext();
            Current = more ? _rows.Current : null;
            return more;
        }

        public int FindField(string fieldName) => _table.FindField(fieldName);
        public void Dispose() => _rows.Dispose();
    }

    public sealed class InsertCursor : IDisposable
    {
        private readonly TableStore _table;
        internal InsertCursor(TableStore table) { _table = table; }
        public long Insert(RowBuffer rowBuffer) => _table.Put(rowBuffer.Values);
        /// <summary>
        /// Flush does nothing here because Insert already writes each row at once, whereas the
        /// SDK's insert cursor can buffer rows until Flush or Dispose.
        /// </summary>
        public void Flush() { }
        public void Dispose() { }
    }
}
