// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Item): a project or catalog item
// (a geodatabase, a feature class, a folder) named by its path.
namespace ArcGIS.Desktop.Core
{
    public class Item
    {
        internal Item(string path) { Path = path; }
        internal Item(string name, string type, string path, string physicalPath)
        {
            Name = name;
            Type = type;
            Path = path;
            PhysicalPath = physicalPath;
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
