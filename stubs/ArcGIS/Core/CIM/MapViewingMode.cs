// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.MapViewingMode): a 2D map or a 3D scene.
namespace ArcGIS.Core.CIM
{
    public enum MapViewingMode { Map, SceneGlobal, SceneLocal }
}
