// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.LayerCreationParams): what a new
// layer is made from.
namespace ArcGIS.Desktop.Mapping
{
    public abstract class LayerCreationParams
    {
        public string Name { get; set; }
    }
}
