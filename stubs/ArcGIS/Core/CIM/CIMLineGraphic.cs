// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMLineGraphic).
namespace ArcGIS.Core.CIM
{
    public class CIMLineGraphic : CIMGraphic
    {
        public ArcGIS.Core.Geometry.Polyline Line { get; set; }
        public override ArcGIS.Core.Geometry.Geometry Shape => Line;
    }
}
