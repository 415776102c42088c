// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ISymbolFactory): what the symbol
// factory builds.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public interface ISymbolFactory
    {
        CIMStroke ConstructStroke(CIMColor color, double width, SimpleLineStyle lineStyle = SimpleLineStyle.Solid);
        CIMMarker ConstructMarker(CIMColor color, double size, SimpleMarkerStyle markerStyle);
        CIMPointSymbol ConstructPointSymbol(CIMColor color, double size = 4, SimpleMarkerStyle markerStyle = SimpleMarkerStyle.Circle);
        CIMLineSymbol ConstructLineSymbol(CIMColor color, double width = 1, SimpleLineStyle lineStyle = SimpleLineStyle.Solid);
        CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleFillStyle fillStyle = SimpleFillStyle.Solid, CIMStroke outline = null);
        CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleStipplePattern pattern, CIMColor outlineColor);
    }
}
