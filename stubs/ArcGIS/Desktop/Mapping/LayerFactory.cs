// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.LayerFactory): creates layers and
// adds them to a map. The stand-in makes graphics layers only.
namespace ArcGIS.Desktop.Mapping
{
    public sealed class LayerFactory : ILayerFactory
    {
        private LayerFactory() { }

        public static ILayerFactory Instance { get; } = new LayerFactory();

        public T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer
        {
            Layer layer = layerParams switch
            {
                GraphicsLayerCreationParams => new GraphicsLayer(),
                _ => throw new NotSupportedException($"The stand-in host cannot create a layer from {layerParams.GetType().Name}."),
            };
            layer.Name = layerParams.Name;
            layer.URI = "CIMPATH=layer/" + Guid.NewGuid().ToString("N") + ".xml";
            container.AddLayer(layer);
            return (T)layer;
        }
    }
}
