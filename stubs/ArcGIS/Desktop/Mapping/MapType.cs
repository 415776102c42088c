// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapType): a 2D map, a scene, a basemap or a link chart.
namespace ArcGIS.Desktop.Mapping
{
    public enum MapType { Map, Scene, BasemapLayer, LinkChart }
}
