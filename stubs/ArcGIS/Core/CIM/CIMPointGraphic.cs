// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMPointGraphic).
namespace ArcGIS.Core.CIM
{
    public class CIMPointGraphic : CIMGraphic
    {
        public ArcGIS.Core.Geometry.MapPoint Location { get; set; }
        public override ArcGIS.Core.Geometry.Geometry Shape => Location;
    }
}
