// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.RasterLayer): a layer over a raster
// dataset; its colorizer can be replaced.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class RasterLayer : BasicRasterLayer
    {
        public Task<CIMRasterColorizer> CreateColorizerAsync(ColorizerDefinition colorizerDefinition) =>
            Task.FromResult(colorizerDefinition.CreateColorizer());

        internal RasterLayer()
        {
        }

        internal RasterLayer(string name, string uri, ArcGIS.Core.Data.Raster.Raster raster, CIMDataConnection dataConnection)
            : base(name, uri, raster, dataConnection)
        {
        }
    }
}
