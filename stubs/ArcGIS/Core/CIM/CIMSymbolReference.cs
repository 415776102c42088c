// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMSymbolReference): a reference to a
// symbol, as graphics and renderers hold it.
namespace ArcGIS.Core.CIM
{
    public class CIMSymbolReference
    {
        public CIMSymbol Symbol { get; set; }
    }
}
