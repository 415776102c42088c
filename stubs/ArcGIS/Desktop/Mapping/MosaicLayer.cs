// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MosaicLayer): the composite layer of
// a mosaic dataset. The stand-in host opens no mosaic datasets; the type is here for the add-in's
// type tests.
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
}
