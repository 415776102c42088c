// Stand-in for the ArcGIS Pro host SDK (the geodatabase's storage): every geodatabase, memory
// workspace or folder keeps its tables, fields, rows and rasters in memory, in a process-wide
// registry keyed by the normalized path, so what one connection writes the next one reads.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    internal sealed class WorkspaceStore
    {
        /// <summary>
        /// Everything lives only in this static registry for the life of the process and nothing
        /// reaches disk, unlike a real geodatabase, whose tables persist across runs.
        /// </summary>
        private static readonly Dictionary<string, WorkspaceStore> Registry = new(StringComparer.OrdinalIgnoreCase);
        private static int _nextDatasetId = 1;

        private WorkspaceStore(string path) { Path = path; }
        internal string Path { get; }
        internal readonly Dictionary<string, TableStore> Tables = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, RelationshipStore> Relationships = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Raster.RasterStore> Rasters = new(StringComparer.OrdinalIgnoreCase);

        internal static WorkspaceStore Get(string key)
        {
            lock (Registry)
            {
                if (!Registry.TryGetValue(key, out var store))
                {
                    store = new WorkspaceStore(key);
                    Registry[key] = store;
                }
                return store;
            }
        }

        internal static string Normalize(Uri uri)
        {
            var path = uri.IsFile ? System.IO.Path.GetFullPath(uri.LocalPath) : uri.ToString();
            return path.TrimEnd('/', '\\');
        }

        internal static int NextDatasetId() => Interlocked.Increment(ref _nextDatasetId);
    }

    internal sealed class TableStore
    {
        internal TableStore(string name, IEnumerable<Field> fields) { Name = name; Fields = fields.ToList(); Id = WorkspaceStore.NextDatasetId(); }
        internal string Name { get; }
        internal string AliasName { get; set; }
        internal int Id { get; }
        internal List<Field> Fields { get; }
        internal bool IsFeatureClass { get; init; }
        internal GeometryType ShapeType { get; init; }
        internal SpatialReference SpatialReference { get; init; }
        internal bool HasZ { get; init; }
        internal bool HasM { get; init; }
        internal long NextOid = 1;
        internal readonly SortedDictionary<long, object[]> Rows = new();
        internal readonly Dictionary<long, List<Attachment>> Attachments = new();

        internal int FindField(string name) => Fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The index of a field a row or row buffer is indexed by; a name that is not a field throws.</summary>
        internal int FieldIndex(string name)
        {
            int i = FindField(name);
            if (i < 0) throw new ArgumentException($"{name} is not a field of {Name}.");
            return i;
        }
        internal int OidIndex => Fields.FindIndex(f => f.FieldType == FieldType.OID);
        internal int ShapeIndex => Fields.FindIndex(f => f.FieldType == FieldType.Geometry);

        /// <summary>Writes a row, filling the object id and the shape length and area fields.</summary>
        internal long Put(object[] values, long oid = 0)
        {
            lock (Rows)
            {
                if (oid <= 0) oid = NextOid++;
                var copy = (object[])values.Clone();
                if (OidIndex >= 0) copy[OidIndex] = oid;
                if (ShapeIndex >= 0)
                {
                    var shape = copy[ShapeIndex] as Geometry.Geometry;
                    int len = FindField("Shape_Length"), area = FindField("Shape_Area");
                    if (len >= 0) copy[len] = (shape as Multipart)?.Length ?? 0.0;
                    if (area >= 0) copy[area] = (shape as Polygon)?.Area ?? 0.0;
                }
                Rows[oid] = copy;
                return oid;
            }
        }

        internal object[] NewValues() => Fields.Select(f => f.DefaultValue).ToArray();

        /// <summary>Converts a value to the storage type of the field, as the geodatabase does on write.</summary>
        internal static object Coerce(Field field, object value)
        {
            if (value == null || value is DBNull) return null;
            return field.FieldType switch
            {
                FieldType.SmallInteger => Convert.ToInt16(value),
                FieldType.Integer => Convert.ToInt32(value),
                FieldType.BigInteger => Convert.ToInt64(value),
                FieldType.OID => Convert.ToInt64(value),
                FieldType.Single => Convert.ToSingle(value),
                FieldType.Double => Convert.ToDouble(value),
                FieldType.String => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                FieldType.Date => value is DateTime d ? d : Convert.ToDateTime(value),
                FieldType.Geometry => value as Geometry.Geometry ?? throw new ArgumentException($"Field {field.Name} holds geometry"),
                _ => value,
            };
        }

        /// <summary>Appends a field; rows already stored get its default (null).</summary>
        internal void AddField(Field field)
        {
            lock (Rows)
            {
                if (FindField(field.Name) >= 0) throw new InvalidOperationException($"{Name} already has a field {field.Name}.");
                Fields.Add(field);
                foreach (var oid in Rows.Keys.ToList())
                {
                    var values = Rows[oid];
                    Array.Resize(ref values, Fields.Count);
                    Rows[oid] = values;
                }
            }
        }
    }

    internal sealed class RelationshipStore
    {
        internal string Name { get; init; }
        internal string OriginClass { get; init; }
        internal string DestinationClass { get; init; }
        internal RelationshipCardinality Cardinality { get; init; }
        internal RelationshipType RelationshipType { get; init; }
        internal string OriginPrimaryKey { get; init; }
        internal string OriginForeignKey { get; init; }
    }
}
