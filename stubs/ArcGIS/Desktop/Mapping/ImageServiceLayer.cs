// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ImageServiceLayer): a raster layer
// drawn from an image service, with no local datastore.
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.Raster;

namespace ArcGIS.Desktop.Mapping
{
    public class ImageServiceLayer : BasicRasterLayer
    {
        internal ImageServiceLayer(string name, string uri, Raster raster, CIMDataConnection dataConnection)
            : base(name, uri, raster, dataConnection)
        {
        }
    }
}
