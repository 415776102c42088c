// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMPolygonGraphic).
namespace ArcGIS.Core.CIM
{
    public class CIMPolygonGraphic : CIMGraphic
    {
        public ArcGIS.Core.Geometry.Polygon Polygon { get; set; }
        public override ArcGIS.Core.Geometry.Geometry Shape => Polygon;
    }
}
