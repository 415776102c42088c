// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry.MapPointBuilder): the pre-3.0 point
// builder that some files still use.
namespace ArcGIS.Core.Geometry
{
    public static class MapPointBuilder
    {
        public static MapPoint CreateMapPoint(Coordinate2D coordinate, SpatialReference spatialReference = null) =>
            MapPointBuilderEx.CreateMapPoint(coordinate, spatialReference);
    }
}
