using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;


namespace Cyvelio
{
    /// <summary>
    /// Sketch a polyline in the active map that we will use as a cross section line.   
    /// </summary>
    internal class DrawCrossSectionLineMapTool : MapTool
    {
        public DrawCrossSectionLineMapTool()
        {
            IsSketchTool = true;
            //Can change to any geometry type - Point, multipoint, line, polygon or envelope
            SketchType = SketchGeometryType.Line;
            SketchOutputMode = SketchOutputMode.Map;
        }

        private IDisposable _graphic;
        private CIMLineSymbol _lineSymbol;

        /// <summary>
        /// Static, so layer names keep counting across tool instances for the whole session. Names
        /// are not checked against existing layers.
        /// </summary>
        private static int idCounter = 1;
        /// <summary>
        /// The symbol is built once per tool instance and then reused for the sketch, the overlay
        /// and the graphic.
        /// </summary>
        protected override async Task OnToolActivateAsync(bool hasMapViewChanged)
        {
            if (_lineSymbol == null)
            {
                _lineSymbol = await CreateLineSymbolAsync();
            }

            SketchSymbol = _lineSymbol.MakeSymbolReference();
        }

        /// <summary>
        /// Removes the previous overlay when a new sketch starts, so only the latest line stays
        /// drawn as an overlay.
        /// </summary>
        protected override void OnToolMouseDown(MapViewMouseButtonEventArgs e)
        {
            if (_graphic is not null)
            {
                _graphic.Dispose();
                _graphic = null;
            }

            base.OnToolMouseDown(e);
        }

        /// <summary>
        /// The overlay is added first, then the module is notified, and only then is a graphics
        /// layer created. Returning true marks the sketch as handled.
        /// </summary>
        protected override async Task<bool> OnSketchCompleteAsync(Geometry geometry)
        {
            _graphic = await AddOverlayAsync(geometry, _lineSymbol.MakeSymbolReference());
            // Notify the GroundModel module directly
            GroundModelModule.Current.OnSketchComplete(geometry);

            // Create a GraphicsLayer with the completed sketch
            await CreateGraphicsLayer(geometry);

            return true;
        }

        /// <summary>
        /// Every completed sketch adds a new graphics layer. Layer creation and element edits run
        /// inside QueuedTask.Run.
        /// </summary>
        protected async Task<bool> CreateGraphicsLayer(Geometry geometry)
        {
            // Create an in-memory layer if desired
            string gl_name = $"Cross section {idCounter++}";

            var gl_param =
                         new GraphicsLayerCreationParams { Name = gl_name };

            await QueuedTask.Run(() =>
            {
                var map = ActiveMapView.Map;
                var activeMapGlayer =
                    LayerFactory.Instance.CreateLayer<GraphicsLayer>(gl_param, map);

                // Construct a CIMLineGraphic from the geometry
                var geom = geometry as Polyline;
                var lineElement = new CIMLineGraphic
                {
                    Symbol = SketchSymbol,
                    Line = geom
                };

                // Add the CIMLineGraphic to the graphics layer
                activeMapGlayer.AddElement(lineElement);

            });
            return true;
        }

        /// <summary>
        /// The marker is listed before the stroke, so the red circles draw above the 2-point red
        /// line, at every vertex and at both ends.
        /// </summary>
        internal static Task<CIMLineSymbol> CreateLineSymbolAsync()
        {
            return QueuedTask.Run(() =>
            {
                var lineSymbol = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.RedRGB, 2.0);

                //Instantiating a Marker 
                // Instantiating a SimpleMarker and its properties to be used at the markers in the segment
                CIMMarker simpleMarker = SymbolFactory.Instance.ConstructMarker(
                  ColorFactory.Instance.RedRGB, 4, SimpleMarkerStyle.Circle);

                var markerPlacement = new CIMMarkerPlacementOnVertices
                {
                    AngleToLine = true,
                    PlaceOnEndPoints = true,
                    Offset = 0
                };

                //folowed by the point marker placement
                simpleMarker.MarkerPlacement = markerPlacement;

                var lineSym = new CIMLineSymbol();

                lineSym.SymbolLayers = [simpleMarker, lineSymbol];
                return lineSym;
            });
        }
    }
}
