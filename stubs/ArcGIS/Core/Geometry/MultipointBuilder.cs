// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry.MultipointBuilder): the pre-3.0
// multipoint builder that some files still use.
namespace ArcGIS.Core.Geometry
{
    public static class MultipointBuilder
    {
        public static Multipoint CreateMultipoint(IEnumerable<Coordinate2D> coordinates, SpatialReference spatialReference = null) =>
            MultipointBuilderEx.CreateMultipoint(coordinates, spatialReference);
    }
}
