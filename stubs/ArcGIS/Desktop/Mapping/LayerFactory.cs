// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.LayerFactory): creates layers in a
// map from their creation parameters.
namespace ArcGIS.Desktop.Mapping
{
    public class LayerFactory
    {
        public static LayerFactory Instance { get; } = new();

        private LayerFactory() { }

        public T CreateLayer<T>(LayerCreationParams layerParams, Map map) where T : Layer
        {
            Layer layer = layerParams switch
            {
                GraphicsLayerCreationParams p => new GraphicsLayer(p.Name),
                _ => throw new NotSupportedException($"The stand-in creates no layers from {layerParams.GetType().Name}."),
            };
            map.AddLayer(layer);
            return (T)layer;
        }
    }
}
