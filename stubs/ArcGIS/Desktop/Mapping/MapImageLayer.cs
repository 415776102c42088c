// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapImageLayer): the layer of a map
// service. The stand-in host opens no services; the type is here for the add-in's type tests.
namespace ArcGIS.Desktop.Mapping
{
    public class MapImageLayer : Layer
    {
    }
}
