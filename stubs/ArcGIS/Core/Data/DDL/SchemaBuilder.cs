// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Data.DDL): descriptions of tables, feature
// classes, fields and relationship classes, and the SchemaBuilder that creates or deletes them
// in the in-memory geodatabase.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data.DDL
{
    public abstract class Description
    {
        public string Name { get; set; }
    }

    public class FieldDescription : Description
    {
        public FieldDescription(string name, FieldType fieldType) { Name = name; FieldType = fieldType; }
        public FieldDescription(Field field)
        {
            Name = field.Name; FieldType = field.FieldType; AliasName = field.AliasName; Length = field.Length; IsNullable = field.IsNullable;
        }
        public FieldType FieldType { get; set; }
        public string AliasName { get; set; }
        public int Length { get; set; }
        public bool IsNullable { get; set; } = true;

        public static FieldDescription CreateStringField(string name, int length) => new(name, FieldType.String) { Length = length };
        public static FieldDescription CreateIntegerField(string name) => new(name, FieldType.Integer);
        public static FieldDescription CreateObjectIDField() => new("OBJECTID", FieldType.OID) { IsNullable = false };

        internal Field ToField() => new(Name, FieldType, AliasName, FieldType == FieldType.String && Length == 0 ? 255 : Length, IsNullable);
    }

    public sealed class ShapeDescription
    {
        public ShapeDescription(GeometryType geometryType, SpatialReference spatialReference) { GeometryType = geometryType; SpatialReference = spatialReference; }
        public GeometryType GeometryType { get; }
        public SpatialReference SpatialReference { get; }
        public bool HasZ { get; set; }
        public bool HasM { get; set; }
    }

    public class TableDescription : Description
    {
        public TableDescription(string name, IEnumerable<FieldDescription> fieldDescriptions) { Name = name; FieldDescriptions = fieldDescriptions.ToList(); }
        public TableDescription(TableDefinition definition)
        {
            Name = definition.GetName();
            AliasName = definition.StoreTable.AliasName;
            FieldDescriptions = definition.GetFields().Select(f => new FieldDescription(f)).ToList();
        }
        public string AliasName { get; set; }
        public IReadOnlyList<FieldDescription> FieldDescriptions { get; set; }
    }

    public sealed class FeatureClassDescription : TableDescription
    {
        public FeatureClassDescription(string name, IEnumerable<FieldDescription> fieldDescriptions, ShapeDescription shapeDescription)
            : base(name, fieldDescriptions) { ShapeDescription = shapeDescription; }
        public FeatureClassDescription(FeatureClassDefinition definition) : base(definition) { ShapeDescription = ShapeOf(definition); }
        public FeatureClassDescription(string name, FeatureClassDefinition definition) : base(definition)
        {
            Name = name;
            ShapeDescription = ShapeOf(definition);
        }
        public ShapeDescription ShapeDescription { get; set; }

        private static ShapeDescription ShapeOf(FeatureClassDefinition d) =>
            new(d.GetShapeType(), d.GetSpatialReference()) { HasZ = d.HasZ(), HasM = d.HasM() };
    }

    public sealed class RelationshipClassDescription : Description
    {
        public RelationshipClassDescription(string name, TableDescription originClass, TableDescription destinationClass,
            RelationshipCardinality cardinality, string originPrimaryKey, string originForeignKey)
        {
            Name = name; OriginClass = originClass.Name; DestinationClass = destinationClass.Name; Cardinality = cardinality;
            OriginPrimaryKey = originPrimaryKey; OriginForeignKey = originForeignKey;
        }
        public RelationshipClassDescription(RelationshipClassDefinition definition)
        {
            var s = definition.Store;
            Name = s.Name; OriginClass = s.OriginClass; DestinationClass = s.DestinationClass; Cardinality = s.Cardinality;
            OriginPrimaryKey = s.OriginPrimaryKey; OriginForeignKey = s.OriginForeignKey; RelationshipType = s.RelationshipType;
        }
        internal string OriginClass { get; }
        internal string DestinationClass { get; }
        internal RelationshipCardinality Cardinality { get; }
        internal string OriginPrimaryKey { get; }
        internal string OriginForeignKey { get; }
        public RelationshipType RelationshipType { get; set; } = RelationshipType.Simple;
    }

    /// <summary>Queues creations and deletions; Build applies them all, or none when one fails.</summary>
    public sealed class SchemaBuilder
    {
        private readonly Geodatabase _geodatabase;
        private readonly List<(bool Create, Description Item)> _queue = new();

        public SchemaBuilder(Geodatabase geodatabase) { _geodatabase = geodatabase; }
        public IReadOnlyList<string> ErrorMessages { get; private set; } = new List<string>();

        public void Create(TableDescription description) => _queue.Add((true, description));
        public void Create(RelationshipClassDescription description) => _queue.Add((true, description));
        public void Delete(TableDescription description) => _queue.Add((false, description));
        public void Delete(RelationshipClassDescription description) => _queue.Add((false, description));

        public bool Build()
        {
            var store = _geodatabase.Store;
            var errors = new List<string>();
            lock (store)
            {
                var tables = new Dictionary<string, TableStore>(store.Tables, StringComparer.OrdinalIgnoreCase);
                var rels = new Dictionary<string, RelationshipStore>(store.Relationships, StringComparer.OrdinalIgnoreCase);
                foreach (var (create, item) in _queue)
                {
                    bool exists = tables.ContainsKey(item.Name) || rels.ContainsKey(item.Name) || store.Rasters.ContainsKey(item.Name);
                    if (create && exists) { errors.Add($"{item.Name} already exists."); continue; }
                    if (!create && !exists) { errors.Add($"{item.Name} does not exist."); continue; }
                    if (!create)
                    {
                        tables.Remove(item.Name);
                        rels.Remove(item.Name);
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(item.Name) || !char.IsLetter(item.Name[0]) || item.Name.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
                    {
                        errors.Add($"{item.Name} is not a valid name.");
                        continue;
                    }
                    switch (item)
                    {
                        case FeatureClassDescription fc:
                            tables[fc.Name] = NewTable(fc, fc.ShapeDescription);
                            break;
                        case TableDescription t:
                            tables[t.Name] = NewTable(t, null);
                            break;
                        case RelationshipClassDescription r:
                            if (!tables.ContainsKey(r.OriginClass) || !tables.ContainsKey(r.DestinationClass))
                            {
                                errors.Add($"{r.Name}: its origin or destination class does not exist.");
                                continue;
                            }
                            rels[r.Name] = new RelationshipStore
                            {
                                Name = r.Name, OriginClass = r.OriginClass, DestinationClass = r.DestinationClass, Cardinality = r.Cardinality,
                                RelationshipType = r.RelationshipType, OriginPrimaryKey = r.OriginPrimaryKey, OriginForeignKey = r.OriginForeignKey,
                            };
                            break;
                    }
                }
                ErrorMessages = errors;
                _queue.Clear();
                if (errors.Count > 0) return false;
                store.Tables.Clear();
                foreach (var kv in tables) store.Tables[kv.Key] = kv.Value;
                store.Relationships.Clear();
                foreach (var kv in rels) store.Relationships[kv.Key] = kv.Value;
                return true;
            }
        }

        /// <summary>
        /// The fields as described, with an OBJECTID first when none is given, and for a feature
        /// class a SHAPE field plus Shape_Length (lines, polygons) and Shape_Area (polygons).
        /// </summary>
        private static TableStore NewTable(TableDescription d, ShapeDescription shape)
        {
            var fields = new List<Field>();
            if (!d.FieldDescriptions.Any(f => f.FieldType == FieldType.OID)) fields.Add(new Field("OBJECTID", FieldType.OID, null, 0, false));
            var system = new[] { "Shape_Length", "Shape_Area" };
            fields.AddRange(d.FieldDescriptions.Where(f => shape == null || (f.FieldType != FieldType.Geometry && !system.Contains(f.Name, StringComparer.OrdinalIgnoreCase)))
                .Select(f => f.ToField()));
            if (shape != null)
            {
                fields.Add(new Field("SHAPE", FieldType.Geometry));
                if (shape.GeometryType is GeometryType.Polyline or GeometryType.Polygon) fields.Add(new Field("Shape_Length", FieldType.Double, null, 0, true));
                if (shape.GeometryType == GeometryType.Polygon) fields.Add(new Field("Shape_Area", FieldType.Double, null, 0, true));
            }
            return new TableStore(d.Name, fields)
            {
                AliasName = d.AliasName,
                IsFeatureClass = shape != null,
                ShapeType = shape?.GeometryType ?? GeometryType.Unknown,
                SpatialReference = shape?.SpatialReference,
                HasZ = shape?.HasZ ?? false,
                HasM = shape?.HasM ?? false,
            };
        }
    }
}
