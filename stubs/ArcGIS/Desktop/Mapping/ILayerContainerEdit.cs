// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ILayerContainerEdit): what a new
// layer can be added to (a map).
namespace ArcGIS.Desktop.Mapping
{
    public interface ILayerContainerEdit
    {
        void AddLayer(Layer layer);
    }
}
