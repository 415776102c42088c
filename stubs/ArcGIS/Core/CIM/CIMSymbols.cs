// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM symbol layers, renderers and colorizers):
// plain data objects, written out by ToJson.
namespace ArcGIS.Core.CIM
{
    /// <summary>A symbol drawn as a stack of symbol layers (markers, strokes, fills).</summary>
    public abstract class CIMMultiLayerSymbol : CIMSymbol
    {
        public CIMSymbolLayer[] SymbolLayers { get; set; }
    }

    public abstract class CIMSymbolLayer : CIMObject
    {
        public bool Enable { get; set; } = true;
    }

    public abstract class CIMStroke : CIMSymbolLayer
    {
        public double Width { get; set; }
    }

    public class CIMSolidStroke : CIMStroke
    {
        public CIMColor Color { get; set; }
    }

    public class CIMSolidFill : CIMSymbolLayer
    {
        public CIMColor Color { get; set; }
    }

    public abstract class CIMMarker : CIMSymbolLayer
    {
        public double Size { get; set; }
        public CIMMarkerPlacement MarkerPlacement { get; set; }
    }

    public class CIMVectorMarker : CIMMarker
    {
        public string MarkerStyle { get; set; }
        public CIMColor Color { get; set; }
    }

    public abstract class CIMMarkerPlacement : CIMObject
    {
    }

    public class CIMMarkerPlacementOnVertices : CIMMarkerPlacement
    {
        public bool AngleToLine { get; set; }
        public bool PlaceOnEndPoints { get; set; }
        public double Offset { get; set; }
    }

    public abstract class CIMRenderer : CIMObject
    {
    }

    public class CIMSimpleRenderer : CIMRenderer
    {
        public string Label { get; set; }
        public CIMSymbolReference Symbol { get; set; }
    }

    public abstract class CIMRasterColorizer : CIMObject
    {
    }

    public class CIMRasterStretchColorizer : CIMRasterColorizer
    {
    }
}
