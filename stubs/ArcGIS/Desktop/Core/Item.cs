// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Item): a project or catalog item
// (a geodatabase, a feature class, a folder) named by its path.
namespace ArcGIS.Desktop.Core
{
    public class Item
    {
        internal Item(string path) { Path = path; }

        public string Path { get; }
    }
}
