// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ILayerFactory).
namespace ArcGIS.Desktop.Mapping
{
    public interface ILayerFactory
    {
        T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer;
    }
}
