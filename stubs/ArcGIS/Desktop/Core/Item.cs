// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Item): a catalog item (a dataset, a
// folder, a file), with its type name and paths.
namespace ArcGIS.Desktop.Core
{
    public class Item
    {
        internal Item(string name, string type, string path, string physicalPath)
        {
            Name = name;
            Type = type;
            Path = path;
            PhysicalPath = physicalPath;
        }

        internal Item(string path) : this(System.IO.Path.GetFileName(path), string.Empty, path, path)
        {
        }

        public string Name { get; }

        /// <summary>The item's type name, e.g. "Raster Dataset" or "File Geodatabase Feature Class".</summary>
        public string Type { get; }

        /// <summary>The catalog path.</summary>
        public string Path { get; }

        /// <summary>The path on disk (for a feature class: its geodatabase).</summary>
        public string PhysicalPath { get; }
    }
}
