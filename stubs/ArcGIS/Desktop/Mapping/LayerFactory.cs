// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.LayerFactory): makes layers in a
// map or group layer. A data path names a dataset of the stand-in's geodatabases ("<gdb>/<name>")
// or a raster file in a folder; a feature class gives a feature layer, a raster a raster layer.
using System.IO;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class LayerFactory : ILayerFactory
    {
        public static ILayerFactory Instance { get; } = new LayerFactory();

        public Layer CreateLayer(Uri dataUri, ILayerContainerEdit container, int index = 0, string layerName = null)
        {
            Layer layer = OpenDataset(dataUri) switch
            {
                FeatureClass fc => new FeatureLayer { Name = layerName ?? fc.GetName() },
                RasterDataset rd => new RasterLayer { Name = layerName ?? rd.GetName() },
                _ => throw new ArgumentException($"No layer can be made from {dataUri}: it names no feature class or raster dataset."),
            };
            layer.DataSource = dataUri;
            MapOf(container).AddLayer(layer, (ILayerContainer)container, index);
            return layer;
        }

        /// <summary>Layers without a data source: graphics layers and group layers.</summary>
        public T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer
        {
            Layer layer = typeof(T) == typeof(GraphicsLayer) ? new GraphicsLayer()
                : typeof(T) == typeof(GroupLayer) ? new GroupLayer()
                : throw new NotSupportedException($"The stand-in host makes {typeof(T).Name} layers from a data path only.");
            layer.Name = layerParams?.Name ?? typeof(T).Name;
            MapOf(container).AddLayer(layer, (ILayerContainer)container, 0);
            return (T)layer;
        }

        public GroupLayer CreateGroupLayer(ILayerContainerEdit container, int index, string layerName)
        {
            var group = new GroupLayer { Name = layerName };
            MapOf(container).AddLayer(group, (ILayerContainer)container, index);
            return group;
        }

        private static Map MapOf(ILayerContainerEdit container) => container switch
        {
            Map map => map,
            Layer layer when layer.Map != null => layer.Map,
            _ => throw new ArgumentException("The container is not a map or a layer of a map."),
        };

        /// <summary>
        /// The dataset a data path names, or null when it cannot be opened: "<folder>.gdb/<name>"
        /// in a file geodatabase, otherwise a raster file in its folder.
        /// </summary>
        internal static Dataset OpenDataset(Uri dataUri)
        {
            if (dataUri == null)
                return null;
            var path = dataUri.IsFile ? dataUri.LocalPath : dataUri.ToString();
            var folder = Path.GetDirectoryName(path.TrimEnd('/', '\\'));
            var name = Path.GetFileName(path.TrimEnd('/', '\\'));
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name))
                return null;
            try
            {
                Datastore store = folder.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)
                    ? new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(folder)))
                    : new FileSystemDatastore(new FileSystemConnectionPath(new Uri(folder), FileSystemDatastoreType.Raster));
                return store.OpenDataset<Dataset>(name);
            }
            catch (ArcGIS.Core.Data.Exceptions.GeodatabaseException)
            {
                return null;
            }
        }
    }
}
