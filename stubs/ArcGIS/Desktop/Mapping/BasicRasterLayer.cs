// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.BasicRasterLayer): layers over a
// raster dataset, drawn with a colorizer.
using System.Threading.Tasks;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.Raster;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class BasicRasterLayer : Layer
    {
        private CIMRasterColorizer _colorizer;

        internal RasterDataset OpenRasterDataset() => LayerFactory.OpenDataset(DataSource) as RasterDataset;

        public override ConnectionStatus ConnectionStatus =>
            OpenRasterDataset() == null ? ConnectionStatus.Broken : ConnectionStatus.Valid;

        /// <summary>The raster the layer draws: every band of its dataset.</summary>
        public Raster GetRaster() => OpenRasterDataset()?.CreateFullRaster();

        /// <summary>A new raster layer draws with a default stretch.</summary>
        public CIMRasterColorizer GetColorizer() => _colorizer ??= new CIMRasterStretchColorizer();

        public void SetColorizer(CIMRasterColorizer colorizer) => _colorizer = colorizer;

        internal BasicRasterLayer()
        {
        }

        /// <summary>A layer the host makes itself (AddInHost.AddLayer): its raster is read anew from the data connection.</summary>
        internal BasicRasterLayer(string name, string uri, Raster raster, CIMDataConnection dataConnection)
        {
            Name = name;
            URI = uri;
            DataSource = DataSourceOf(dataConnection);
        }
    }

    /// <summary>Describes a colorizer to make for a raster layer.</summary>
    public abstract class ColorizerDefinition
    {
        internal abstract CIMRasterColorizer CreateColorizer();
    }

    public sealed class StretchColorizerDefinition : ColorizerDefinition
    {
        internal override CIMRasterColorizer CreateColorizer() => new CIMRasterStretchColorizer();
    }
}
