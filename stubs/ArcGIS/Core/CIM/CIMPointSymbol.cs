// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMPointSymbol).
namespace ArcGIS.Core.CIM
{
    public class CIMPointSymbol : CIMSymbol { }
}
