// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMSymbol and its SetSize/MakeSymbolReference
// extensions): a symbol with one colour and one size.
namespace ArcGIS.Core.CIM
{
    public abstract class CIMSymbol
    {
        public CIMColor Color { get; set; }

        /// <summary>Marker size in points, or line width.</summary>
        public double Size { get; set; }

        public void SetSize(double size) => Size = size;

        public CIMSymbolReference MakeSymbolReference() => new CIMSymbolReference { Symbol = this };
    }
}
