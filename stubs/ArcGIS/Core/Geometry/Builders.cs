// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry builders): they gather coordinates
// and make the immutable geometries.
namespace ArcGIS.Core.Geometry
{
    /// <summary>
    /// Builders that gather vertices in plain lists and pass them to the geometries' internal
    /// constructors. The polyline and polygon builders keep only the start and end points of each
    /// segment, so a curve added through AddSegment or Parts comes out as a straight line. The
    /// SDK's builders keep elliptic arc and Bezier segments as they are.
    /// </summary>
    public static class MapPointBuilderEx
    {
        public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference = null) => new(x, y, 0, double.NaN, false, false, spatialReference);
        public static MapPoint CreateMapPoint(double x, double y, double z, SpatialReference spatialReference = null) => new(x, y, z, double.NaN, true, false, spatialReference);
        public static MapPoint CreateMapPoint(double x, double y, double z, double m, SpatialReference spatialReference = null) => new(x, y, z, m, true, true, spatialReference);
        public static MapPoint CreateMapPoint(Coordinate2D c, SpatialReference spatialReference = null) => CreateMapPoint(c.X, c.Y, spatialReference);
        public static MapPoint CreateMapPoint(Coordinate3D c, SpatialReference spatialReference = null) => CreateMapPoint(c.X, c.Y, c.Z, spatialReference);
        public static MapPoint CreateMapPoint(MapPoint p, SpatialReference spatialReference = null) => new(p.X, p.Y, p.Z, p.M, p.HasZ, p.HasM, spatialReference ?? p.SpatialReference);
        public static MapPoint FromJson(string json) => (MapPoint)GeometryJson.Import(json, GeometryType.Point);
    }

    public static class LineBuilderEx
    {
        public static LineSegment CreateLineSegment(MapPoint startPoint, MapPoint endPoint, SpatialReference spatialReference = null) =>
            new(spatialReference == null ? startPoint : MapPointBuilderEx.CreateMapPoint(startPoint, spatialReference),
                spatialReference == null ? endPoint : MapPointBuilderEx.CreateMapPoint(endPoint, spatialReference));
        public static LineSegment CreateLineSegment(Coordinate3D start, Coordinate3D end, SpatialReference spatialReference = null) =>
            new(MapPointBuilderEx.CreateMapPoint(start, spatialReference), MapPointBuilderEx.CreateMapPoint(end, spatialReference));
    }

    public class EnvelopeBuilderEx
    {
        private double _xmin = double.NaN, _ymin = double.NaN, _xmax = double.NaN, _ymax = double.NaN;
        private readonly double _zmin, _zmax;
        private readonly bool _hasZ;

        public EnvelopeBuilderEx(SpatialReference spatialReference = null) { SpatialReference = spatialReference; }
        public EnvelopeBuilderEx(Envelope envelope)
        {
            SpatialReference = envelope.SpatialReference;
            _xmin = envelope.XMin; _ymin = envelope.YMin; _xmax = envelope.XMax; _ymax = envelope.YMax;
            _zmin = envelope.ZMin; _zmax = envelope.ZMax; _hasZ = envelope.HasZ;
        }
        public SpatialReference SpatialReference { get; set; }
        public void SetXYCoords(Coordinate2D minCoords, Coordinate2D maxCoords)
        {
            _xmin = minCoords.X; _ymin = minCoords.Y; _xmax = maxCoords.X; _ymax = maxCoords.Y;
        }
        public Envelope ToGeometry() => new(_xmin, _ymin, _xmax, _ymax, _zmin, _zmax, SpatialReference, _hasZ);

        public static Envelope CreateEnvelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference = null) =>
            new(xMin, yMin, xMax, yMax, 0, 0, spatialReference);
        public static Envelope FromJson(string json) => (Envelope)GeometryJson.Import(json, GeometryType.Envelope);
    }

    public class MultipointBuilderEx
    {
        private readonly List<MapPoint> _points = new();

        public MultipointBuilderEx(SpatialReference spatialReference = null) { SpatialReference = spatialReference; }
        public MultipointBuilderEx(IEnumerable<MapPoint> points, SpatialReference spatialReference = null)
        {
            _points.AddRange(points);
            SpatialReference = spatialReference ?? _points.FirstOrDefault()?.SpatialReference;
            HasZ = _points.Any(p => p.HasZ);
            HasM = _points.Any(p => p.HasM);
        }
        public SpatialReference SpatialReference { get; set; }
        public bool HasZ { get; set; }
        public bool HasM { get; set; }
        public bool IsEmpty => _points.Count == 0;
        public void AddPoint(MapPoint point) { _points.Add(point); HasZ |= point.HasZ; HasM |= point.HasM; }
        public void InsertPoints(int index, IEnumerable<MapPoint> points)
        {
            var list = points.ToList();
            _points.InsertRange(index, list);
            HasZ |= list.Any(p => p.HasZ);
        }
        public void InsertPoints(int index, IEnumerable<Coordinate2D> points) => InsertPoints(index, points.Select(c => MapPointBuilderEx.CreateMapPoint(c)));
        public Multipoint ToGeometry()
        {
            var sr = SpatialReference ?? _points.FirstOrDefault()?.SpatialReference;
            return new Multipoint(_points.Select(p => new MapPoint(p.X, p.Y, p.Z, p.M, HasZ, HasM, sr)).ToList(), HasZ, HasM, sr);
        }

        public static Multipoint CreateMultipoint(IEnumerable<MapPoint> points, SpatialReference spatialReference = null) =>
            new MultipointBuilderEx(points, spatialReference).ToGeometry();
        public static Multipoint CreateMultipoint(IEnumerable<Coordinate2D> points, SpatialReference spatialReference = null) =>
            new MultipointBuilderEx(points.Select(c => MapPointBuilderEx.CreateMapPoint(c, spatialReference)), spatialReference).ToGeometry();
        public static Multipoint FromJson(string json) => (Multipoint)GeometryJson.Import(json, GeometryType.Multipoint);
        public static Multipoint CreateMultipoint(IEnumerable<Coordinate3D> points, SpatialReference spatialReference = null) =>
            new MultipointBuilderEx(points.Select(c => MapPointBuilderEx.CreateMapPoint(c, spatialReference)), spatialReference).ToGeometry();
    }

    /// <summary>Shared by the polyline and polygon builders: a list of parts, each a list of vertices.</summary>
    public abstract class MultipartBuilderEx
    {
        protected readonly List<List<MapPoint>> _parts = new();

        protected MultipartBuilderEx(SpatialReference spatialReference) { SpatialReference = spatialReference; }
        public SpatialReference SpatialReference { get; set; }
        public bool HasZ { get; set; }
        public bool HasM { get; set; }
        public bool IsEmpty => _parts.All(p => p.Count == 0);
        public int PartCount => _parts.Count;

        public void AddPart(IEnumerable<MapPoint> points)
        {
            var list = points.ToList();
            _parts.Add(list);
            HasZ |= list.Any(p => p.HasZ);
            HasM |= list.Any(p => p.HasM);
        }
        public void AddPart(IEnumerable<Coordinate2D> points) => _parts.Add(points.Select(c => MapPointBuilderEx.CreateMapPoint(c)).ToList());
        public void AddPart(IEnumerable<Coordinate3D> points) { _parts.Add(points.Select(c => MapPointBuilderEx.CreateMapPoint(c)).ToList()); HasZ = true; }
        public void AddPart(IEnumerable<Segment> segments)
        {
            var list = segments.ToList();
            if (list.Count == 0) return;
            AddSegment(list[0], true);
            foreach (var s in list.Skip(1)) AddSegment(s, false);
        }

        /// <summary>Adds a segment to the last part, or starts a new part with it.</summary>
        public void AddSegment(Segment segment, bool startNewPart = false)
        {
            if (startNewPart || _parts.Count == 0)
            {
                _parts.Add(new List<MapPoint> { segment.StartPoint });
            }
            var part = _parts[^1];
            var last = part.Count > 0 ? part[^1] : null;
            if (last == null || last.X != segment.StartPoint.X || last.Y != segment.StartPoint.Y)
            {
                part.Add(segment.StartPoint);
            }
            // Only the segment's end points are stored here, so the curve type and shape of any
            // non-linear segment are lost, unlike the SDK builder, which keeps the segment itself.
            part.Add(segment.EndPoint);
            HasZ |= segment.StartPoint.HasZ;
            HasM |= segment.StartPoint.HasM;
        }

        /// <summary>The builder's spatial reference, else that of its first vertex.</summary>
        protected SpatialReference OutputSpatialReference => SpatialReference ?? _parts.SelectMany(p => p).FirstOrDefault()?.SpatialReference;

        protected IReadOnlyList<IReadOnlyList<MapPoint>> Build(bool closeRings)
        {
            var sr = OutputSpatialReference;
            var result = new List<IReadOnlyList<MapPoint>>();
            foreach (var part in _parts)
            {
                var pts = part.Select(p => new MapPoint(p.X, p.Y, p.Z, p.M, HasZ, HasM, sr)).ToList();
                if (closeRings && pts.Count > 0 && (pts[0].X != pts[^1].X || pts[0].Y != pts[^1].Y))
                {
                    pts.Add(pts[0]);
                }
                result.Add(pts);
            }
            return result;
        }

        /// <summary>The builder's parts; adding a list of segments adds a part.</summary>
        public BuilderPartCollection Parts => new(this);
    }

    public class PolylineBuilderEx : MultipartBuilderEx
    {
        public PolylineBuilderEx(SpatialReference spatialReference = null) : base(spatialReference) { }
        public Polyline ToGeometry() => new(Build(false), HasZ, HasM, OutputSpatialReference);

        public static Polyline CreatePolyline(IEnumerable<MapPoint> points, SpatialReference spatialReference = null)
        {
            var b = new PolylineBuilderEx(spatialReference);
            b.AddPart(points);
            return b.ToGeometry();
        }
        public static Polyline CreatePolyline(IEnumerable<Coordinate2D> points, SpatialReference spatialReference = null)
        {
            var b = new PolylineBuilderEx(spatialReference);
            b.AddPart(points);
            return b.ToGeometry();
        }
        public static Polyline FromJson(string json) => (Polyline)GeometryJson.Import(json, GeometryType.Polyline);
        public static Polyline CreatePolyline(IEnumerable<Coordinate3D> points, SpatialReference spatialReference = null)
        {
            var b = new PolylineBuilderEx(spatialReference);
            b.AddPart(points);
            return b.ToGeometry();
        }
    }

    public class PolygonBuilderEx : MultipartBuilderEx
    {
        public PolygonBuilderEx(SpatialReference spatialReference = null) : base(spatialReference) { }
        public Polygon ToGeometry() => new(Build(true), HasZ, HasM, OutputSpatialReference);

        public static Polygon CreatePolygon(IEnumerable<MapPoint> points, SpatialReference spatialReference = null)
        {
            var b = new PolygonBuilderEx(spatialReference);
            b.AddPart(points);
            return b.ToGeometry();
        }
        public static Polygon CreatePolygon(IEnumerable<Coordinate2D> points, SpatialReference spatialReference = null)
        {
            var b = new PolygonBuilderEx(spatialReference);
            b.AddPart(points);
            return b.ToGeometry();
        }
        public static Polygon FromJson(string json) => (Polygon)GeometryJson.Import(json, GeometryType.Polygon);
    }

    public class GeometryBagBuilderEx
    {
        private readonly List<Geometry> _geometries = new();
        public GeometryBagBuilderEx(SpatialReference spatialReference = null) { SpatialReference = spatialReference; }
        public SpatialReference SpatialReference { get; set; }
        public bool HasZ { get; set; }
        public bool IsEmpty => _geometries.Count == 0;
        public void AddGeometry(Geometry geometry) => _geometries.Add(geometry);
        public GeometryBag ToGeometry() => new(_geometries.ToList(), HasZ, SpatialReference ?? _geometries.FirstOrDefault()?.SpatialReference);
    }

    /// <summary>The pre-3.0 polyline builder that some files still use.</summary>
    public class PolylineBuilder : PolylineBuilderEx
    {
        public PolylineBuilder(SpatialReference spatialReference = null) : base(spatialReference) { }
    }
}
