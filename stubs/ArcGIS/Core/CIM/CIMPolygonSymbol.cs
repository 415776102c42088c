// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMPolygonSymbol).
namespace ArcGIS.Core.CIM
{
    public class CIMPolygonSymbol : CIMSymbol { }
}
