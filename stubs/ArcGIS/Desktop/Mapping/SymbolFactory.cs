// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.SymbolFactory): builds symbols.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class SymbolFactory
    {
        public static SymbolFactory Instance { get; } = new();

        private SymbolFactory() { }

        public CIMPointSymbol ConstructPointSymbol(CIMColor color) => new CIMPointSymbol { Color = color, Size = 10 };
    }
}
