// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapLayerType): the role of a layer
// in its map.
namespace ArcGIS.Desktop.Mapping
{
    public enum MapLayerType { Operational, BasemapBackground, BasemapTopReference }
}
