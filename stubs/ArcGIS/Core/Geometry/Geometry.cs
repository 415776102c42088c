// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry): immutable geometries that keep
// real coordinates and their spatial reference.
using System.Collections;

namespace ArcGIS.Core.Geometry
{
    /// <summary>
    /// Immutable geometries that hold real coordinates. Multiparts keep only vertex lists and
    /// rebuild straight LineSegments each time Parts is read. Envelopes never carry M values, and a
    /// Multipatch never has materials, normals or textures.
    /// </summary>
    public enum GeometryType { Unknown, Point, Envelope, Multipoint, Polyline, Polygon, Multipatch, GeometryBag }

    public enum GeometryDimensionType { EsriGeometry0Dimension, EsriGeometry1Dimension, EsriGeometry2Dimension }

    public struct Coordinate2D
    {
        public Coordinate2D(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Coordinate3D
    {
        public Coordinate3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public abstract class Geometry
    {
        protected Geometry(SpatialReference sr, bool hasZ, bool hasM) { SpatialReference = sr; HasZ = hasZ; HasM = hasM; }
        public SpatialReference SpatialReference { get; }
        public bool HasZ { get; }
        public bool HasM { get; }
        public abstract GeometryType GeometryType { get; }
        public abstract bool IsEmpty { get; }
        public abstract int PointCount { get; }
        public abstract Envelope Extent { get; }
        internal abstract IEnumerable<MapPoint> AllPoints { get; }
        public string ToJson() => GeometryJson.Export(this, true);
        public string ToJson(bool includeSpatialReference) => GeometryJson.Export(this, includeSpatialReference);
        public override string ToString() => ToJson();

        internal static Envelope ExtentOf(IEnumerable<MapPoint> points, SpatialReference sr)
        {
            double xmin = double.MaxValue, ymin = double.MaxValue, xmax = double.MinValue, ymax = double.MinValue;
            double zmin = double.MaxValue, zmax = double.MinValue;
            bool any = false;
            foreach (var p in points)
            {
                any = true;
                xmin = Math.Min(xmin, p.X); xmax = Math.Max(xmax, p.X);
                ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y);
                zmin = Math.Min(zmin, p.Z); zmax = Math.Max(zmax, p.Z);
            }
            return any ? new Envelope(xmin, ymin, xmax, ymax, zmin, zmax, sr) : new Envelope(double.NaN, double.NaN, double.NaN, double.NaN, 0, 0, sr);
        }
    }

    public sealed class MapPoint : Geometry
    {
        internal MapPoint(double x, double y, double z, double m, bool hasZ, bool hasM, SpatialReference sr) : base(sr, hasZ, hasM)
        {
            X = x; Y = y; Z = z; M = m;
        }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double M { get; }
        public Coordinate2D Coordinate2D => new(X, Y);
        public override GeometryType GeometryType => GeometryType.Point;
        public override bool IsEmpty => double.IsNaN(X) || double.IsNaN(Y);
        public override int PointCount => 1;
        public override Envelope Extent => new(X, Y, X, Y, Z, Z, SpatialReference);
        internal override IEnumerable<MapPoint> AllPoints { get { yield return this; } }
        internal MapPoint With(double x, double y, SpatialReference sr) => new(x, y, Z, M, HasZ, HasM, sr);
    }

    public sealed class Envelope : Geometry
    {
        /// <summary>
        /// HasM is always false in this stub, while an SDK envelope can carry M values through
        /// HasM, MMin and MMax.
        /// </summary>
        internal Envelope(double xmin, double ymin, double xmax, double ymax, double zmin, double zmax, SpatialReference sr, bool hasZ = false)
            : base(sr, hasZ, false)
        {
            XMin = Math.Min(xmin, xmax); XMax = Math.Max(xmin, xmax);
            YMin = Math.Min(ymin, ymax); YMax = Math.Max(ymin, ymax);
            ZMin = zmin; ZMax = zmax;
        }
        public double XMin { get; }
        public double YMin { get; }
        public double XMax { get; }
        public double YMax { get; }
        public double ZMin { get; }
        public double ZMax { get; }
        public double Width => XMax - XMin;
        public double Height => YMax - YMin;
        public MapPoint Center => MapPointBuilderEx.CreateMapPoint((XMin + XMax) / 2, (YMin + YMax) / 2, SpatialReference);
        public override GeometryType GeometryType => GeometryType.Envelope;
        public override bool IsEmpty => double.IsNaN(XMin);
        public override int PointCount => IsEmpty ? 0 : 5;
        public override Envelope Extent => this;
        internal override IEnumerable<MapPoint> AllPoints
        {
            get
            {
                if (IsEmpty) yield break;
                yield return MapPointBuilderEx.CreateMapPoint(XMin, YMin, SpatialReference);
                yield return MapPointBuilderEx.CreateMapPoint(XMin, YMax, SpatialReference);
                yield return MapPointBuilderEx.CreateMapPoint(XMax, YMax, SpatialReference);
                yield return MapPointBuilderEx.CreateMapPoint(XMax, YMin, SpatialReference);
            }
        }
        public Envelope Union(Envelope other)
        {
            if (other == null || other.IsEmpty) return this;
            if (IsEmpty) return other;
            return new Envelope(Math.Min(XMin, other.XMin), Math.Min(YMin, other.YMin), Math.Max(XMax, other.XMax), Math.Max(YMax, other.YMax),
                Math.Min(ZMin, other.ZMin), Math.Max(ZMax, other.ZMax), SpatialReference, HasZ);
        }
    }

    public class ReadOnlyPointCollection : IReadOnlyList<MapPoint>
    {
        private readonly IReadOnlyList<MapPoint> _points;
        internal ReadOnlyPointCollection(IReadOnlyList<MapPoint> points) { _points = points; }
        public MapPoint this[int index] => _points[index];
        public int Count => _points.Count;
        public IEnumerator<MapPoint> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IReadOnlyList<Coordinate2D> Copy2DCoordinatesToList() => _points.Select(p => p.Coordinate2D).ToList();
    }

    public sealed class Multipoint : Geometry
    {
        internal Multipoint(IReadOnlyList<MapPoint> points, bool hasZ, bool hasM, SpatialReference sr) : base(sr, hasZ, hasM)
        {
            Points = new ReadOnlyPointCollection(points);
        }
        public ReadOnlyPointCollection Points { get; }
        public override GeometryType GeometryType => GeometryType.Multipoint;
        public override bool IsEmpty => Points.Count == 0;
        public override int PointCount => Points.Count;
        public override Envelope Extent => ExtentOf(Points, SpatialReference);
        internal override IEnumerable<MapPoint> AllPoints => Points;
    }

    public abstract class Segment
    {
        protected Segment(MapPoint start, MapPoint end) { StartPoint = start; EndPoint = end; }
        public MapPoint StartPoint { get; }
        public MapPoint EndPoint { get; }
        public Coordinate2D StartCoordinate => StartPoint.Coordinate2D;
        public Coordinate2D EndCoordinate => EndPoint.Coordinate2D;
        public abstract double Length { get; }
    }

    public sealed class LineSegment : Segment
    {
        internal LineSegment(MapPoint start, MapPoint end) : base(start, end) { }
        public override double Length => Math.Sqrt(Math.Pow(EndPoint.X - StartPoint.X, 2) + Math.Pow(EndPoint.Y - StartPoint.Y, 2));
    }

    public class ReadOnlySegmentCollection : IReadOnlyList<Segment>
    {
        private readonly IReadOnlyList<Segment> _segments;
        internal ReadOnlySegmentCollection(IReadOnlyList<Segment> segments) { _segments = segments; }
        public Segment this[int index] => _segments[index];
        public int Count => _segments.Count;
        public IEnumerator<Segment> GetEnumerator() => _segments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ReadOnlyPartCollection : IReadOnlyList<ReadOnlySegmentCollection>
    {
        private readonly IReadOnlyList<ReadOnlySegmentCollection> _parts;
        internal ReadOnlyPartCollection(IReadOnlyList<ReadOnlySegmentCollection> parts) { _parts = parts; }
        public ReadOnlySegmentCollection this[int index] => _parts[index];
        public int Count => _parts.Count;
        public IEnumerator<ReadOnlySegmentCollection> GetEnumerator() => _parts.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Polyline or polygon: parts made of vertex lists; a polygon ring is closed.</summary>
    public abstract class Multipart : Geometry
    {
        internal readonly IReadOnlyList<IReadOnlyList<MapPoint>> PartPoints;

        protected Multipart(IReadOnlyList<IReadOnlyList<MapPoint>> parts, bool hasZ, bool hasM, SpatialReference sr) : base(sr, hasZ, hasM)
        {
            PartPoints = parts;
        }
        /// <summary>
        /// Every segment here is a LineSegment between consecutive vertices, built anew on each
        /// read. In the SDK, a part can also hold elliptic arc and cubic Bezier segments.
        /// </summary>
        public ReadOnlyPartCollection Parts => new(PartPoints.Select(p =>
            new ReadOnlySegmentCollection(Enumerable.Range(0, Math.Max(0, p.Count - 1)).Select(i => (Segment)new LineSegment(p[i], p[i + 1])).ToList())).ToList());
        public ReadOnlyPointCollection Points => new(PartPoints.SelectMany(p => p).ToList());
        public int PartCount => PartPoints.Count;
        public override bool IsEmpty => PartPoints.All(p => p.Count == 0);
        public override int PointCount => PartPoints.Sum(p => p.Count);
        public override Envelope Extent => ExtentOf(AllPoints, SpatialReference);
        internal override IEnumerable<MapPoint> AllPoints => PartPoints.SelectMany(p => p);
        public double Length => Parts.SelectMany(p => p).Sum(s => s.Length);
        public void GetAllSegments(ref ICollection<Segment> segments)
        {
            segments ??= new List<Segment>();
            foreach (var part in Parts)
                foreach (var s in part)
                    segments.Add(s);
        }
    }

    public sealed class Polyline : Multipart
    {
        internal Polyline(IReadOnlyList<IReadOnlyList<MapPoint>> parts, bool hasZ, bool hasM, SpatialReference sr) : base(parts, hasZ, hasM, sr) { }
        public override GeometryType GeometryType => GeometryType.Polyline;
    }

    public sealed class Polygon : Multipart
    {
        internal Polygon(IReadOnlyList<IReadOnlyList<MapPoint>> parts, bool hasZ, bool hasM, SpatialReference sr) : base(parts, hasZ, hasM, sr) { }
        public override GeometryType GeometryType => GeometryType.Polygon;
        /// <summary>Shoelace area; rings listed clockwise count positive, as in Esri's model.</summary>
        internal double Area => PartPoints.Sum(ring =>
        {
            double a = 0;
            for (int i = 0; i + 1 < ring.Count; i++) a += ring[i].X * ring[i + 1].Y - ring[i + 1].X * ring[i].Y;
            return -a / 2;
        });
    }

    public sealed class GeometryBag : Geometry
    {
        internal GeometryBag(IReadOnlyList<Geometry> geometries, bool hasZ, SpatialReference sr) : base(sr, hasZ, false) { Geometries = geometries; }
        public IReadOnlyList<Geometry> Geometries { get; }
        public override GeometryType GeometryType => GeometryType.GeometryBag;
        public override bool IsEmpty => Geometries.All(g => g.IsEmpty);
        public override int PointCount => Geometries.Sum(g => g.PointCount);
        public override Envelope Extent => ExtentOf(AllPoints, SpatialReference);
        internal override IEnumerable<MapPoint> AllPoints => Geometries.SelectMany(g => g.AllPoints);
    }

    public enum PatchType { TriangleStrip, TriangleFan, Triangles, OuterRing, InnerRing, FirstRing, Ring }

    public enum TextureCompressionType { CompressionNone, CompressionJPEG, CompressionJPEGPlus }

    /// <summary>
    /// Patches of vertices. No builder in the add-in makes one; it comes only from stored shapes,
    /// and has no normals, textures or materials.
    /// </summary>
    public sealed class Multipatch : Geometry
    {
        private readonly IReadOnlyList<(PatchType Type, IReadOnlyList<MapPoint> Points)> _patches;
        internal Multipatch(IReadOnlyList<(PatchType, IReadOnlyList<MapPoint>)> patches, SpatialReference sr) : base(sr, true, false) { _patches = patches; }
        public override GeometryType GeometryType => GeometryType.Multipatch;
        public override bool IsEmpty => PointCount == 0;
        public override int PointCount => _patches.Sum(p => p.Points.Count);
        public override Envelope Extent => ExtentOf(AllPoints, SpatialReference);
        internal override IEnumerable<MapPoint> AllPoints => _patches.SelectMany(p => p.Points);
        public int PartCount => _patches.Count;
        public ReadOnlyPointCollection Points => new(AllPoints.ToList());
        /// <summary>
        /// These fixed values make every multipatch in this stub untextured and without materials
        /// or normals, even where the SDK would report them for a stored shape.
        /// </summary>
        public bool HasMaterials => false;
        public bool HasNormals => false;
        public bool HasTextures => false;
        public int MaterialCount => 0;
        public PatchType GetPatchType(int patchIndex) => _patches[patchIndex].Type;
        public int GetPatchPointCount(int patchIndex) => _patches[patchIndex].Points.Count;
        public int GetPatchStartPointIndex(int patchIndex) => _patches.Take(patchIndex).Sum(p => p.Points.Count);
        /// <summary>
        /// Always -1 here, to match the stub's lack of materials. The SDK gives the patch's real
        /// material index when the multipatch has materials.
        /// </summary>
        public int GetPatchMaterialIndex(int patchIndex) => -1;
        public int GetPatchTextureVertexCount(int patchIndex) => 0;
        public Coordinate3D GetPatchNormal(int patchIndex, int pointIndex) => throw new InvalidOperationException("The multipatch has no normals.");
        public Coordinate2D GetPatchTextureCoordinate(int patchIndex, int pointIndex) => throw new InvalidOperationException("The multipatch has no textures.");
        private static InvalidOperationException NoMaterials() => new("The multipatch has no materials.");
        public System.Windows.Media.Color GetMaterialColor(int materialIndex) => throw NoMaterials();
        public System.Windows.Media.Color GetMaterialEdgeColor(int materialIndex) => throw NoMaterials();
        public double GetMaterialShininess(int materialIndex) => throw NoMaterials();
        public double GetMaterialTransparencyPercent(int materialIndex) => throw NoMaterials();
        public bool IsMaterialCullBackFace(int materialIndex) => throw NoMaterials();
        public bool IsMaterialTextured(int materialIndex) => throw NoMaterials();
        public int GetMaterialTextureBytesPerPixel(int materialIndex) => throw NoMaterials();
        public int GetMaterialTextureColumnCount(int materialIndex) => throw NoMaterials();
        public int GetMaterialTextureRowCount(int materialIndex) => throw NoMaterials();
        public TextureCompressionType GetMaterialTextureCompressionType(int materialIndex) => throw NoMaterials();
        public byte[] GetMaterialTexture(int materialIndex) => throw NoMaterials();
    }
}
