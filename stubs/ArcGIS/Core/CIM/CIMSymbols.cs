// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM colors, symbols and graphics): what a
// graphics layer draws.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.CIM
{
    public abstract class CIMColor : CIMObject
    {
    }

    public class CIMRGBColor : CIMColor
    {
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float Alpha { get; set; } = 100;
    }

    public abstract class CIMSymbol : CIMObject
    {
        public CIMSymbolReference MakeSymbolReference() => new CIMSymbolReference { Symbol = this };
    }

    public class CIMPointSymbol : CIMSymbol
    {
        public CIMColor Color { get; set; }
        public double Size { get; set; }

        public void SetSize(double size) => Size = size;
    }

    public abstract class CIMGraphic : CIMObject
    {
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMPointGraphic : CIMGraphic
    {
        public MapPoint Location { get; set; }
    }

    public class CIMMultipointGraphic : CIMGraphic
    {
        public Multipoint Multipoint { get; set; }
    }
}
