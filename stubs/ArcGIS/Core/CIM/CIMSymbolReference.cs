// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMSymbolReference): the symbol a graphic
// or renderer uses.
namespace ArcGIS.Core.CIM
{
    public class CIMSymbolReference
    {
        public CIMSymbol Symbol { get; set; }
    }
}
