// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.BasicRasterLayer): a layer that
// draws a raster.
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.Raster;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class BasicRasterLayer : Layer
    {
        private readonly Raster _raster;

        internal BasicRasterLayer(string name, string uri, Raster raster, CIMDataConnection dataConnection)
            : base(name, uri, dataConnection)
        {
            _raster = raster;
        }

        public Raster GetRaster() => _raster;

        public override Uri GetPath() => _raster?.GetRasterDataset()?.GetPath();
    }
}
