// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MosaicLayer): a mosaic dataset
// layer; its image sublayer draws the raster.
namespace ArcGIS.Desktop.Mapping
{
    public class MosaicLayer : Layer
    {
        private readonly BasicRasterLayer _imageLayer;

        internal MosaicLayer(string name, string uri, BasicRasterLayer imageLayer)
            : base(name, uri, imageLayer?.GetDataConnection())
        {
            _imageLayer = imageLayer;
        }

        public BasicRasterLayer GetImageLayer() => _imageLayer;
    }
}
