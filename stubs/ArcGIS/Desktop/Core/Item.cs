// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Item): an item of the project or the
// catalog: a map, a geodatabase dataset, a file.
namespace ArcGIS.Desktop.Core
{
    public class Item
    {
        protected internal Item(string name, string path, string type, string physicalPath = null)
        {
            Name = name;
            Path = path;
            Type = type;
            PhysicalPath = physicalPath ?? path;
        }

        public string Name { get; }

        /// <summary>The item's catalog path (a map's CIM path for a map).</summary>
        public string Path { get; }

        /// <summary>The kind of item, as the catalog names it, e.g. "File Geodatabase Feature Class".</summary>
        public string Type { get; }

        /// <summary>The file or folder on disk that holds the item.</summary>
        public string PhysicalPath { get; }

        public override string ToString() => Name;
    }
}
