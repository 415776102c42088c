// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Item): a catalog item (a folder,
// geodatabase, dataset or file) with its name and path.
namespace ArcGIS.Desktop.Core
{
    public class Item
    {
        internal Item(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path.TrimEnd('/', '\\'));
        }

        public string Name { get; }
        public string Path { get; }
    }
}
