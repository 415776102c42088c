// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Data datastores): geodatabases, memory
// workspaces and folders, each a view on its in-memory store (see Store.cs).
using ArcGIS.Core.Data.Exceptions;

namespace ArcGIS.Core.Data
{
    public enum FileSystemDatastoreType { Shapefile, Raster }

    public abstract class Connector { }

    public sealed class FileGeodatabaseConnectionPath : Connector
    {
        public FileGeodatabaseConnectionPath(Uri path) { Path = path; }
        public Uri Path { get; }
    }

    public sealed class MemoryConnectionProperties : Connector
    {
        public MemoryConnectionProperties(string name = "memory") { Name = string.IsNullOrEmpty(name) ? "memory" : name; }
        public string Name { get; }
    }

    public sealed class DatabaseConnectionFile : Connector
    {
        public DatabaseConnectionFile(Uri path) { Path = path; }
        public Uri Path { get; }
    }

    public sealed class FileSystemConnectionPath : Connector
    {
        public FileSystemConnectionPath(Uri path, FileSystemDatastoreType type) { Path = path; Type = type; }
        public Uri Path { get; }
        public FileSystemDatastoreType Type { get; }
    }

    public abstract class Datastore : IDisposable
    {
        internal readonly WorkspaceStore Store;
        private readonly Uri _path;

        internal Datastore(string key, Uri path) { Store = WorkspaceStore.Get(key); _path = path; }
        public Uri GetPath() => _path;
        /// <summary>
        /// Dispose does nothing here, and the in-memory store stays reachable under its key, unlike
        /// ArcGIS Pro, where disposing a datastore releases its connection.
        /// </summary>
        public void Dispose() { }

        /// <summary>Opens a table, feature class, relationship class or raster dataset by name.</summary>
        public T OpenDataset<T>(string name) where T : Dataset
        {
            Dataset dataset = null;
            if (Store.Tables.TryGetValue(name, out var table))
            {
                dataset = table.IsFeatureClass ? new FeatureClass(table, this) : new Table(table, this);
            }
            else if (Store.Relationships.TryGetValue(name, out var rel))
            {
                dataset = new RelationshipClass(rel, this);
            }
            else if (Store.Rasters.TryGetValue(name, out var raster))
            {
                dataset = new Raster.RasterDataset(raster, this);
            }
            else if (this is FileSystemDatastore && typeof(T).IsAssignableFrom(typeof(Raster.RasterDataset)) && System.IO.File.Exists(System.IO.Path.Combine(Store.Path, name)))
            {
                dataset = new Raster.RasterDataset(Raster.GeoTiff.Read(System.IO.Path.Combine(Store.Path, name), name), this);
            }
            if (dataset is T typed) return typed;
            throw new GeodatabaseCatalogDatasetException(dataset == null
                ? $"The dataset {name} was not found in {Store.Path}."
                : $"The dataset {name} is not a {typeof(T).Name}.");
        }
    }

    public sealed class Geodatabase : Datastore
    {
        public Geodatabase(FileGeodatabaseConnectionPath path) : base(WorkspaceStore.Normalize(path.Path), path.Path) { }
        public Geodatabase(MemoryConnectionProperties memory) : base("memory:" + memory.Name, new Uri("memory://" + Uri.EscapeDataString(memory.Name))) { }
        public Geodatabase(DatabaseConnectionFile file) : base(WorkspaceStore.Normalize(file.Path), file.Path) { }

        public T GetDefinition<T>(string name) where T : Definition
        {
            if (Store.Tables.TryGetValue(name, out var table) && Definition.Of(table) is T def) return def;
            if (Store.Relationships.TryGetValue(name, out var rel) && new RelationshipClassDefinition(rel) is T relDef) return relDef;
            if (Store.Rasters.TryGetValue(name, out var raster) && new Raster.RasterDatasetDefinition(raster) is T rasterDef) return rasterDef;
            throw new GeodatabaseCatalogDatasetException($"No {typeof(T).Name} named {name} in {Store.Path}.");
        }

        /// <summary>The definitions whose kind is exactly T: tables, feature classes, relationship classes or rasters.</summary>
        public IReadOnlyList<T> GetDefinitions<T>() where T : Definition
        {
            IEnumerable<Definition> all = Store.Tables.Values.Select(Definition.Of)
                .Concat(Store.Relationships.Values.Select(r => (Definition)new RelationshipClassDefinition(r)))
                .Concat(Store.Rasters.Values.Select(r => (Definition)new Raster.RasterDatasetDefinition(r)));
            return all.Where(d => d.GetType() == typeof(T)).Cast<T>().ToList();
        }

        /// <summary>Runs the edits; the in-memory store has no undo, so they land as they run.</summary>
        public void ApplyEdits(Action editsAction, bool useEditSession = false) => editsAction();
    }

    public sealed class FileSystemDatastore : Datastore
    {
        public FileSystemDatastore(FileSystemConnectionPath path) : base(WorkspaceStore.Normalize(path.Path), path.Path) { }
    }
}

namespace ArcGIS.Core.Data.Exceptions
{
    public class GeodatabaseException : Exception
    {
        public GeodatabaseException(string message) : base(message) { }
    }

    public class GeodatabaseCatalogDatasetException : GeodatabaseException
    {
        public GeodatabaseCatalogDatasetException(string message) : base(message) { }
    }
}
