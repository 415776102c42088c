// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Data tables, feature classes and their
// definitions), over the in-memory store of Store.cs.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    public enum FieldType { SmallInteger, Integer, Single, Double, String, Date, OID, Geometry, Blob, Raster, GUID, GlobalID, XML, BigInteger, DateOnly, TimeOnly, TimestampOffset }

    public enum DatasetType { Unknown, Table, FeatureClass, RelationshipClass, RasterDataset, FeatureDataset, MosaicDataset }

    public enum RelationshipCardinality { OneToOne, OneToMany, ManyToMany }

    public enum RelationshipType { Simple, Composite }

    public sealed class Field
    {
        internal Field(string name, FieldType type, string aliasName = null, int length = 0, bool isNullable = true)
        {
            Name = name; FieldType = type; AliasName = string.IsNullOrEmpty(aliasName) ? name : aliasName; Length = length; IsNullable = isNullable;
        }
        public string Name { get; }
        public string AliasName { get; }
        public FieldType FieldType { get; }
        public int Length { get; }
        public bool IsNullable { get; }
        internal object DefaultValue => null;
    }

    public abstract class Definition : IDisposable
    {
        public abstract string GetName();
        public abstract DatasetType DatasetType { get; }
        public void Dispose() { }

        internal static Definition Of(TableStore t) => t.IsFeatureClass ? new FeatureClassDefinition(t) : new TableDefinition(t);
    }

    public class TableDefinition : Definition
    {
        internal readonly TableStore StoreTable;
        internal TableDefinition(TableStore table) { StoreTable = table; }
        public override string GetName() => StoreTable.Name;
        public override DatasetType DatasetType => DatasetType.Table;
        public IReadOnlyList<Field> GetFields() => StoreTable.Fields.AsReadOnly();
        public int FindField(string name) => StoreTable.FindField(name);
        public string GetObjectIDField() => StoreTable.OidIndex >= 0 ? StoreTable.Fields[StoreTable.OidIndex].Name : "";
    }

    public sealed class FeatureClassDefinition : TableDefinition
    {
        internal FeatureClassDefinition(TableStore table) : base(table) { }
        public override DatasetType DatasetType => DatasetType.FeatureClass;
        public GeometryType GetShapeType() => StoreTable.ShapeType;
        public string GetShapeField() => StoreTable.Fields[StoreTable.ShapeIndex].Name;
        public SpatialReference GetSpatialReference() => StoreTable.SpatialReference;
        public bool HasZ() => StoreTable.HasZ;
        public bool HasM() => StoreTable.HasM;
        public string GetLengthField() => StoreTable.FindField("Shape_Length") >= 0 ? "Shape_Length" : "";
        public string GetAreaField() => StoreTable.FindField("Shape_Area") >= 0 ? "Shape_Area" : "";
    }

    public abstract class Dataset : IDisposable
    {
        public abstract string GetName();
        public abstract Datastore GetDatastore();
        public Uri GetPath() => new(GetDatastore().GetPath().ToString().TrimEnd('/') + "/" + GetName());
        public void Dispose() { }
    }

    public class Table : Dataset
    {
        internal readonly TableStore StoreTable;
        private readonly Datastore _datastore;

        internal Table(TableStore table, Datastore datastore) { StoreTable = table; _datastore = datastore; }
        public override string GetName() => StoreTable.Name;
        public override Datastore GetDatastore() => _datastore;
        public long GetID() => StoreTable.Id;
        public TableDefinition GetDefinition() => (TableDefinition)Definition.Of(StoreTable);
        /// <summary>
        /// No table is ever joined in this stub, so this always gives false and GetJoin always
        /// throws, whereas the SDK reports true for a table that carries a join and hands out its
        /// Join.
        /// </summary>
        public bool IsJoinedTable() => false;
        public Join GetJoin() => throw new InvalidOperationException($"{GetName()} is not a joined table.");
        /// <summary>
        /// Every feature class counts as attachment-enabled and no plain table does, whereas the
        /// SDK reports whether attachments were enabled on the dataset, which can be true for a
        /// table and false for a feature class.
        /// </summary>
        public bool IsAttachmentEnabled() => StoreTable.IsFeatureClass;

        public RowBuffer CreateRowBuffer() => new(StoreTable, StoreTable.NewValues());

        public Row CreateRow(RowBuffer rowBuffer)
        {
            long oid = StoreTable.Put(rowBuffer.Values);
            return MakeRow(oid, StoreTable.Rows[oid], null);
        }

        public InsertCursor CreateInsertCursor() => new(StoreTable);

        public long GetCount(QueryFilter queryFilter = null) => Matching(queryFilter).Count();

        /// <summary>
        /// useRecyclingCursor is ignored and each row is a fresh copy, whereas the SDK's recycling
        /// cursor reuses one row object across calls to MoveNext.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter = null, bool useRecyclingCursor = true) => Search(queryFilter, null);

        /// <summary>The rows the filter finds, among the given object ids only when they are given (a selection's search).</summary>
        internal RowCursor Search(QueryFilter queryFilter, IReadOnlyCollection<long> within) =>
            new(StoreTable, Matching(queryFilter, within).ToList().Select(kv => MakeRow(kv.Key, kv.Value, queryFilter?.OutputSpatialReference)));

        public void DeleteRows(QueryFilter queryFilter)
        {
            var ids = Matching(queryFilter).Select(kv => kv.Key).ToList();
            lock (StoreTable.Rows)
            {
                foreach (var id in ids) StoreTable.Rows.Remove(id);
            }
        }

        internal Row MakeRow(long oid, object[] values, SpatialReference outputSr) =>
            StoreTable.IsFeatureClass ? new Feature(this, oid, (object[])values.Clone(), outputSr) : new Row(this, oid, (object[])values.Clone());

        private IEnumerable<KeyValuePair<long, object[]>> Matching(QueryFilter filter, IReadOnlyCollection<long> within = null)
        {
            IEnumerable<KeyValuePair<long, object[]>> rows;
            lock (StoreTable.Rows) rows = StoreTable.Rows.ToList();
            if (within != null)
            {
                var selected = new HashSet<long>(within);
                rows = rows.Where(kv => selected.Contains(kv.Key));
            }
            if (filter == null) return rows;
            var where = WhereClause.Parse(filter.WhereClause);
            var ids = filter.ObjectIDs != null && filter.ObjectIDs.Count > 0 ? new HashSet<long>(filter.ObjectIDs) : null;
            return rows.Where(kv => (ids == null || ids.Contains(kv.Key))
                && where.Matches(name => Value(kv.Value, name))
                && (filter is not SpatialQueryFilter sf || sf.Matches(kv.Value[StoreTable.ShapeIndex] as Geometry.Geometry, StoreTable.SpatialReference)));
        }

        private object Value(object[] values, string name)
        {
            int i = StoreTable.FindField(name);
            if (i < 0) throw new InvalidOperationException($"The where clause names {name}, which is not a field of {StoreTable.Name}.");
            return values[i];
        }
    }

    public sealed class FeatureClass : Table
    {
        internal FeatureClass(TableStore table, Datastore datastore) : base(table, datastore) { }
        public new FeatureClassDefinition GetDefinition() => new(StoreTable);
        public new Feature CreateRow(RowBuffer rowBuffer) => (Feature)base.CreateRow(rowBuffer);

        public Envelope GetExtent()
        {
            List<object[]> rows;
            lock (StoreTable.Rows) rows = StoreTable.Rows.Values.ToList();
            Envelope extent = null;
            foreach (var shape in rows.Select(r => r[StoreTable.ShapeIndex] as Geometry.Geometry).Where(g => g != null && !g.IsEmpty))
            {
                extent = extent == null ? shape.Extent : extent.Union(shape.Extent);
            }
            return extent == null
                ? EnvelopeBuilderEx.CreateEnvelope(double.NaN, double.NaN, double.NaN, double.NaN, StoreTable.SpatialReference)
                : EnvelopeBuilderEx.CreateEnvelope(extent.XMin, extent.YMin, extent.XMax, extent.YMax, StoreTable.SpatialReference);
        }
    }

    /// <summary>A join of two tables. The stand-in makes no joined tables, so none is ever handed out.</summary>
    public sealed class Join
    {
        private Join() { }
        public Table GetOriginTable() => throw new InvalidOperationException();
        public Table GetDestinationTable() => throw new InvalidOperationException();
    }

    public sealed class RelationshipClassDefinition : Definition
    {
        internal readonly RelationshipStore Store;
        internal RelationshipClassDefinition(RelationshipStore store) { Store = store; }
        public override string GetName() => Store.Name;
        public override DatasetType DatasetType => DatasetType.RelationshipClass;
    }

    public sealed class RelationshipClass : Dataset
    {
        private readonly RelationshipStore _store;
        private readonly Datastore _datastore;
        internal RelationshipClass(RelationshipStore store, Datastore datastore) { _store = store; _datastore = datastore; }
        public override string GetName() => _store.Name;
        public override Datastore GetDatastore() => _datastore;
        public RelationshipClassDefinition GetDefinition() => new(_store);
    }
}
