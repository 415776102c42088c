// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.ItemFactory): makes the catalog item of
// a path, as the host does for what the user picks in a browse dialog. A dataset of a file
// geodatabase is typed as the catalog types it; its physical path is the geodatabase.
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Core
{
    public sealed class ItemFactory
    {
        public enum ItemType { PathItem }

        private ItemFactory()
        {
        }

        public static ItemFactory Instance { get; } = new ItemFactory();

        public Item Create(string itemPath, ItemType itemType = ItemType.PathItem)
        {
            var folder = System.IO.Path.GetDirectoryName(itemPath);
            var name = System.IO.Path.GetFileName(itemPath);
            var type = LayerFactory.OpenDataset(new Uri(System.IO.Path.GetFullPath(itemPath))) switch
            {
                FeatureClass => "File Geodatabase Feature Class",
                Table => "File Geodatabase Table",
                RasterDataset => "Raster Dataset",
                _ => System.IO.Directory.Exists(itemPath) ? "Folder" : "File",
            };
            return new Item(name, type, itemPath, type == "Folder" || type == "File" ? itemPath : folder);
        }
    }
}
