// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM symbols, colors, renderers, colorizers and
// graphics): plain data objects, written out by ToJson.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.CIM
{
    public abstract class CIMColor : CIMObject
    {
        public double Alpha { get; set; } = 100;
    }

    public class CIMRGBColor : CIMColor
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }
    }

    public abstract class CIMSymbol : CIMObject
    {
        public CIMSymbolReference MakeSymbolReference() => new CIMSymbolReference { Symbol = this };
    }

    public abstract class CIMMultiLayerSymbol : CIMSymbol
    {
        public CIMSymbolLayer[] SymbolLayers { get; set; }

        /// <summary>Sets the size of every layer: marker size, stroke width.</summary>
        public void SetSize(double size)
        {
            foreach (var layer in SymbolLayers ?? Array.Empty<CIMSymbolLayer>())
            {
                if (layer is CIMMarker marker) marker.Size = size;
                if (layer is CIMStroke stroke) stroke.Width = size;
            }
        }
    }

    public class CIMPointSymbol : CIMMultiLayerSymbol
    {
    }

    public class CIMLineSymbol : CIMMultiLayerSymbol
    {
    }

    public class CIMPolygonSymbol : CIMMultiLayerSymbol
    {
    }

    public class CIMSymbolReference : CIMObject
    {
        public CIMSymbol Symbol { get; set; }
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
        public string StretchType { get; set; } = "StandardDeviations";
    }

    public abstract class CIMGraphic : CIMObject
    {
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMLineGraphic : CIMGraphic
    {
        public Polyline Line { get; set; }
    }

    public class CIMPointGraphic : CIMGraphic
    {
        public MapPoint Location { get; set; }
    }

    public class CIMPolygonGraphic : CIMGraphic
    {
        public Polygon Polygon { get; set; }
    }
}
