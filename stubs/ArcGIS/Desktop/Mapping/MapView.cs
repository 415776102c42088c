// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapView): the view of a map in a
// map pane. The stand-in draws nothing; the view keeps its extent and a client area of fixed
// pixel size, so that geometry sketched in screen coordinates (no spatial reference) maps to the
// map's coordinates, y pointing down on screen. Active is the view of the active map pane, or the
// view the host opened without a pane (AddInHost.OpenMapView) while no pane is active.
using System.Collections.Generic;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class MapView
    {
        internal readonly List<Layer> SelectedLayers = new List<Layer>();
        private Envelope _extent;
        private static MapView _openedWithoutPane;

        internal MapView(Map map, MapViewingMode viewingMode = default)
        {
            Map = map;
            ViewingMode = viewingMode;
        }

        /// <summary>
        /// The view of the active map pane; a pane docked to a map (TOCMapPaneProviderPane) gives
        /// the view of its map. Null when another kind of pane is active; with no pane active, the
        /// view the host opened without one.
        /// </summary>
        public static MapView Active
        {
            get => FrameworkApplication.Panes.ActivePane switch
            {
                IMapPane mapPane => mapPane.MapView,
                TOCMapPaneProviderPane provider => FrameworkApplication.Panes.OfType<IMapPane>()
                    .Select(p => p.MapView).FirstOrDefault(v => v.Map.URI == provider.MapURI),
                null => _openedWithoutPane,
                _ => null,
            };
            internal set => _openedWithoutPane = value;
        }

        public Map Map { get; }

        public MapViewingMode ViewingMode { get; }

        /// <summary>The stand-in view is drawn at once.</summary>
        public bool IsReady => true;

        /// <summary>The client area in pixels.</summary>
        internal (int Width, int Height) ClientSize { get; } = (1000, 700);

        /// <summary>What the view shows: the full extent of the map's layers until zoomed.</summary>
        public Envelope Extent
        {
            get
            {
                if (_extent != null)
                    return _extent;
                Envelope full = null;
                foreach (var layer in Map.GetLayersAsFlattenedList())
                {
                    var e = LayerExtent(layer);
                    if (e != null && !e.IsEmpty)
                        full = full == null ? e : full.Union(e);
                }
                return full ?? EnvelopeBuilderEx.CreateEnvelope(-20037508.34, -20037508.34, 20037508.34, 20037508.34, Map.SpatialReference);
            }
        }

        private Envelope LayerExtent(Layer layer)
        {
            Envelope e = layer switch
            {
                BasicFeatureLayer fl => fl.OpenFeatureClass()?.GetExtent(),
                BasicRasterLayer rl => rl.GetRaster()?.GetExtent(),
                _ => null,
            };
            if (e == null || e.IsEmpty)
                return null;
            if (e.SpatialReference != null && Map.SpatialReference != null && !e.SpatialReference.IsEqual(Map.SpatialReference))
                e = GeometryEngine.Instance.Project(e, Map.SpatialReference).Extent;
            return e;
        }

        public IReadOnlyList<Layer> GetSelectedLayers()
        {
            lock (SelectedLayers)
                return SelectedLayers.Where(l => l.Map == Map).ToList();
        }

        public void ZoomTo(Geometry geometry, TimeSpan? duration = null, bool maintainViewDirection = false)
        {
            var e = geometry.Extent;
            if (e.SpatialReference != null && Map.SpatialReference != null && !e.SpatialReference.IsEqual(Map.SpatialReference))
                e = GeometryEngine.Instance.Project(e, Map.SpatialReference).Extent;
            _extent = EnvelopeBuilderEx.CreateEnvelope(e.XMin, e.YMin, e.XMax, e.YMax, Map.SpatialReference);
        }

        /// <summary>Zooms to the layer's features (the selected ones only, if asked).</summary>
        public bool ZoomTo(Layer layer, bool selectedOnly = false, TimeSpan? duration = null)
        {
            if (layer == null)
                return false;
            Envelope extent = layer switch
            {
                BasicFeatureLayer fl when selectedOnly => fl.GetSelection() is var sel && sel.GetCount() > 0
                    ? SelectedShapes(sel).Select(g => g.Extent).Aggregate((a, b) => a.Union(b)) : null,
                _ => LayerExtent(layer),
            };
            if (extent == null || extent.IsEmpty)
                return false;
            ZoomTo(extent, duration);
            return true;
        }

        private static IEnumerable<Geometry> SelectedShapes(ArcGIS.Core.Data.Selection selection)
        {
            using var cursor = selection.Search();
            while (cursor.MoveNext())
                yield return ((ArcGIS.Core.Data.Feature)cursor.Current).GetShape();
        }

        private (double X, double Y) ToMap(double px, double py)
        {
            var e = Extent;
            return (e.XMin + px / ClientSize.Width * e.Width, e.YMax - py / ClientSize.Height * e.Height);
        }

        /// <summary>Screen geometry (no spatial reference) in map coordinates; map geometry as it is.</summary>
        private Geometry InMapCoordinates(Geometry geometry)
        {
            if (geometry.SpatialReference != null)
                return geometry;
            var sr = Map.SpatialReference;
            MapPoint P(MapPoint p) { var (x, y) = ToMap(p.X, p.Y); return MapPointBuilderEx.CreateMapPoint(x, y, sr); }
            switch (geometry)
            {
                case MapPoint p:
                    return P(p);
                case Envelope env:
                    {
                        var a = P(MapPointBuilderEx.CreateMapPoint(env.XMin, env.YMin));
                        var b = P(MapPointBuilderEx.CreateMapPoint(env.XMax, env.YMax));
                        return EnvelopeBuilderEx.CreateEnvelope(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), sr);
                    }
                case Polygon polygon:
                    {
                        var builder = new PolygonBuilderEx(sr);
                        foreach (var part in polygon.PartPoints)
                            builder.AddPart(part.Select(P));
                        return builder.ToGeometry();
                    }
                case Polyline polyline:
                    {
                        var builder = new PolylineBuilderEx(sr);
                        foreach (var part in polyline.PartPoints)
                            builder.AddPart(part.Select(P));
                        return builder.ToGeometry();
                    }
                case Multipoint multipoint:
                    return MultipointBuilderEx.CreateMultipoint(multipoint.Points.Select(P), sr);
                default:
                    throw new NotSupportedException($"A {geometry.GeometryType} sketch is not supported.");
            }
        }

        /// <summary>
        /// The features of the feature layers that the geometry touches. A point picks
        /// within a few pixels of itself, as a click on the map does.
        /// </summary>
        public SelectionSet GetFeatures(Geometry geometry, bool isVisualIntersect = true, bool includeNonSelectable = false)
        {
            var filterGeometry = InMapCoordinates(geometry);
            if (filterGeometry is MapPoint point)
            {
                double tolerance = 3 * Extent.Width / ClientSize.Width;
                filterGeometry = EnvelopeBuilderEx.CreateEnvelope(point.X - tolerance, point.Y - tolerance, point.X + tolerance, point.Y + tolerance, point.SpatialReference);
            }
            var found = new Dictionary<MapMember, List<long>>();
            foreach (var layer in Map.GetLayersAsFlattenedList().OfType<BasicFeatureLayer>())
            {
                if (layer.OpenFeatureClass() == null)
                    continue;
                var ids = new List<long>();
                using (var cursor = layer.Search(new SpatialQueryFilter { FilterGeometry = filterGeometry, SpatialRelationship = SpatialRelationship.Intersects }))
                {
                    while (cursor.MoveNext())
                        ids.Add(cursor.Current.GetObjectID());
                }
                if (ids.Count > 0)
                    found[layer] = ids;
            }
            return SelectionSet.FromDictionary(found);
        }

        /// <summary>Draws a graphic over the map until the returned object is disposed.</summary>
        public IDisposable AddOverlay(Geometry geometry, CIMSymbolReference symbol)
        {
            MapOverlay overlay = null;
            overlay = new MapOverlay(geometry, symbol, () => { lock (_overlays) _overlays.Remove(overlay); });
            lock (_overlays)
                _overlays.Add(overlay);
            return overlay;
        }

        private readonly List<MapOverlay> _overlays = new List<MapOverlay>();

        private sealed class MapOverlay : IDisposable
        {
            private Action _remove;

            public MapOverlay(Geometry geometry, CIMSymbolReference symbol, Action remove)
            {
                Geometry = geometry;
                Symbol = symbol;
                _remove = remove;
            }

            public Geometry Geometry { get; }
            public CIMSymbolReference Symbol { get; }

            public void Dispose() => Interlocked.Exchange(ref _remove, null)?.Invoke();
        }

        /// <summary>The stand-in draws nothing, so a flash shows nothing; the feature must exist.</summary>
        public void FlashFeature(BasicFeatureLayer layer, long oid)
        {
            if (layer.Map != Map)
                throw new ArgumentException($"Layer {layer.Name} is not in map {Map.Name}.");
        }

        public void FlashFeature(SelectionSet selection)
        {
            foreach (var member in selection.ToDictionary().Keys.OfType<BasicFeatureLayer>())
                FlashFeature(member, 0);
        }
    }
}
