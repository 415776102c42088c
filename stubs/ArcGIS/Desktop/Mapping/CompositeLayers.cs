// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MosaicLayer, MapImageLayer): the
// composite layers of a mosaic dataset and of a map service. The stand-in host opens neither
// kind of source; the types are here for the add-in's type tests.
namespace ArcGIS.Desktop.Mapping
{
    public class MosaicLayer : Layer
    {
        private ImageMosaicSubLayer _imageLayer;

        /// <summary>The image sub-layer, over the mosaic's own source.</summary>
        public ImageMosaicSubLayer GetImageLayer() =>
            _imageLayer ??= new ImageMosaicSubLayer { Name = Name + " - Image", Map = Map, URI = URI, DataSource = DataSource };
    }

    public class ImageMosaicSubLayer : BasicRasterLayer
    {
    }

    public class MapImageLayer : Layer
    {
    }
}
