// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ILayerFactory): what the layer
// factory makes.
namespace ArcGIS.Desktop.Mapping
{
    public interface ILayerFactory
    {
        Layer CreateLayer(Uri dataUri, ILayerContainerEdit container, int index = 0, string layerName = null);

        T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer;

        GroupLayer CreateGroupLayer(ILayerContainerEdit container, int index, string layerName);
    }
}
