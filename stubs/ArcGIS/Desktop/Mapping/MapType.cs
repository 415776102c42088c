// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapType): a 2D map or a scene.
namespace ArcGIS.Desktop.Mapping
{
    public enum MapType { Map, Scene }
}
