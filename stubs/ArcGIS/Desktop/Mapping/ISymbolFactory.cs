// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ISymbolFactory).
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public interface ISymbolFactory
    {
        CIMPointSymbol ConstructPointSymbol(CIMColor color);
        CIMLineSymbol ConstructLineSymbol(CIMColor color, double width);
        CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color);
    }
}
