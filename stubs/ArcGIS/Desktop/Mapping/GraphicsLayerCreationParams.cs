// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.GraphicsLayerCreationParams).
namespace ArcGIS.Desktop.Mapping
{
    public class GraphicsLayerCreationParams : LayerCreationParams
    {
    }
}
