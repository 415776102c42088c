// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMLineSymbol).
namespace ArcGIS.Core.CIM
{
    public class CIMLineSymbol : CIMSymbol { }
}
