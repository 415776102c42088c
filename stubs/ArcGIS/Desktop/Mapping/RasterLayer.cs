// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.RasterLayer): a layer over a raster
// dataset.
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.Raster;

namespace ArcGIS.Desktop.Mapping
{
    public class RasterLayer : BasicRasterLayer
    {
        internal RasterLayer(string name, string uri, Raster raster, CIMDataConnection dataConnection)
            : base(name, uri, raster, dataConnection)
        {
        }
    }
}
