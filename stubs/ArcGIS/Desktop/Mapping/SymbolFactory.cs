// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.SymbolFactory): builds CIM symbols.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public enum SimpleMarkerStyle { Circle, Square, Cross, X, Diamond, Triangle, Star, Pushpin, CloudPin, RoundedSquare, RoundedTriangle, Hexagon, Octagon, Pentagon }

    public enum SimpleLineStyle { Solid, Dash, Dot, DashDot, DashDotDot, Null }

    public enum SimpleFillStyle { Solid, Null, Horizontal, Vertical, ForwardDiagonal, BackwardDiagonal, Cross, DiagonalCross }

    public sealed class SymbolFactory : ISymbolFactory
    {
        public static ISymbolFactory Instance { get; } = new SymbolFactory();

        /// <summary>
        /// The line style is ignored, so every stroke is solid, unlike ArcGIS Pro, where Dash, Dot
        /// and the like give dashed strokes.
        /// </summary>
        public CIMStroke ConstructStroke(CIMColor color, double width, SimpleLineStyle lineStyle = SimpleLineStyle.Solid) =>
            new CIMSolidStroke { Color = color, Width = width };

        public CIMMarker ConstructMarker(CIMColor color, double size, SimpleMarkerStyle markerStyle) =>
            new CIMVectorMarker { Size = size, MarkerStyle = markerStyle.ToString(), Color = color };

        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size = 4, SimpleMarkerStyle markerStyle = SimpleMarkerStyle.Circle) =>
            new CIMPointSymbol { Color = color, Size = size, SymbolLayers = new CIMSymbolLayer[] { ConstructMarker(color, size, markerStyle) } };

        public CIMLineSymbol ConstructLineSymbol(CIMColor color, double width = 1, SimpleLineStyle lineStyle = SimpleLineStyle.Solid) =>
            new CIMLineSymbol { Color = color, Size = width, SymbolLayers = new CIMSymbolLayer[] { ConstructStroke(color, width, lineStyle) } };

        /// <summary>
        /// The fill style is ignored and the inside is always a solid fill, unlike ArcGIS Pro,
        /// where hatch styles give hatching and Null no fill.
        /// </summary>
        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleFillStyle fillStyle = SimpleFillStyle.Solid, CIMStroke outline = null) =>
            new CIMPolygonSymbol { Color = color, SymbolLayers = new CIMSymbolLayer[] { new CIMSolidFill { Color = color }, outline ?? ConstructStroke(ColorFactory.Instance.BlackRGB, 0.7) } };

        /// <summary>The symbol a new feature layer draws with, by its shape type.</summary>
        internal static CIMSymbol DefaultSymbolFor(esriGeometryType shapeType) => shapeType switch
        {
            esriGeometryType.esriGeometryPolygon or esriGeometryType.esriGeometryEnvelope or esriGeometryType.esriGeometryMultiPatch
                => Instance.ConstructPolygonSymbol(ColorFactory.Instance.GreyRGB),
            esriGeometryType.esriGeometryPolyline or esriGeometryType.esriGeometryLine => Instance.ConstructLineSymbol(ColorFactory.Instance.BlueRGB),
            _ => Instance.ConstructPointSymbol(ColorFactory.Instance.RedRGB),
        };

        /// <summary>A polygon symbol of this colour outlined in the other; the stand-in draws nothing, so the pattern is not kept.</summary>
        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleStipplePattern pattern, CIMColor outlineColor) =>
            ConstructPolygonSymbol(color, SimpleFillStyle.Solid, ConstructStroke(outlineColor, 0.7));
    }
}
