// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMMultipointGraphic).
namespace ArcGIS.Core.CIM
{
    public class CIMMultipointGraphic : CIMGraphic
    {
        public ArcGIS.Core.Geometry.Multipoint Multipoint { get; set; }
        public override ArcGIS.Core.Geometry.Geometry Shape => Multipoint;
    }
}
