// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.SymbolFactory): makes simple symbols
// of one colour.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class SymbolFactory : ISymbolFactory
    {
        private SymbolFactory() { }

        public static ISymbolFactory Instance { get; } = new SymbolFactory();

        public CIMPointSymbol ConstructPointSymbol(CIMColor color) => new CIMPointSymbol { Color = color, Size = 4 };

        public CIMLineSymbol ConstructLineSymbol(CIMColor color, double width) => new CIMLineSymbol { Color = color, Size = width };

        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color) => new CIMPolygonSymbol { Color = color };
    }
}
