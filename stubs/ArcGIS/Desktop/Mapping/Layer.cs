// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Layer): a layer of a map.
namespace ArcGIS.Desktop.Mapping
{
    public abstract class Layer : MapMember
    {
    }
}
