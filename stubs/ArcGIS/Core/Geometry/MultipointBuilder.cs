// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry.MultipointBuilder): the pre-3.0
// multipoint builder that some files still use.
namespace ArcGIS.Core.Geometry
{
    public class MultipointBuilder : MultipointBuilderEx
    {
        public MultipointBuilder(SpatialReference spatialReference = null) : base(spatialReference) { }
    }
}
