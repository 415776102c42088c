// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry.GeometryEngine): planar overlays
// and buffers are handed to NetTopologySuite, projections to ProjNET; generalizing is a
// Douglas-Peucker pass.
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using N = NetTopologySuite.Geometries;

namespace ArcGIS.Core.Geometry
{
    /// <summary>
    /// Results can differ from ArcGIS Pro, because geodesic buffers are built as planar buffers in
    /// a UTM zone, every geodetic curve type is measured as a geodesic, and only straight segments
    /// are densified or generalized.
    /// </summary>
    public enum GeodeticCurveType { Geodesic, Loxodrome, GreatElliptic, NormalSection, ShapePreserving }

    public sealed class ProjectionTransformation
    {
        private MathTransform _transform;

        private ProjectionTransformation(SpatialReference input, SpatialReference output) { InputSpatialReference = input; OutputSpatialReference = output; }
        internal SpatialReference InputSpatialReference { get; }
        internal SpatialReference OutputSpatialReference { get; }
        internal bool IsIdentity => InputSpatialReference == null || OutputSpatialReference == null || InputSpatialReference.IsEqual(OutputSpatialReference);

        public static ProjectionTransformation Create(SpatialReference inputSpatialReference, SpatialReference outputSpatialReference) =>
            new(inputSpatialReference, outputSpatialReference);
        /// <summary>
        /// The extent of interest is ignored in this stub, while ArcGIS Pro uses it to pick a
        /// suitable transformation.
        /// </summary>
        public static ProjectionTransformation Create(SpatialReference inputSpatialReference, SpatialReference outputSpatialReference, Envelope extentOfInterest) =>
            new(inputSpatialReference, outputSpatialReference);

        internal (double X, double Y) Transform(double x, double y)
        {
            if (IsIdentity) return (x, y);
            if (_transform == null)
            {
                var from = InputSpatialReference.CoordinateSystem ?? throw new NotSupportedException($"No coordinate system is known for {InputSpatialReference.Name}");
                var to = OutputSpatialReference.CoordinateSystem ?? throw new NotSupportedException($"No coordinate system is known for {OutputSpatialReference.Name}");
                _transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(from, to).MathTransform;
            }
            var r = _transform.Transform(new[] { x, y });
            return (r[0], r[1]);
        }
    }

    public interface IGeometryEngine
    {
        Geometry Project(Geometry geometry, SpatialReference outputSpatialReference);
        Geometry ProjectEx(Geometry geometry, ProjectionTransformation projectionTransformation);
        Geometry Buffer(Geometry geometry, double distance);
        Geometry GeodesicBuffer(Geometry geometry, double distance);
        Geometry Generalize(Geometry geometry, double maxDeviation, bool removeDegenerateParts = false, bool preserveCurves = false);
        Geometry Generalize3D(Geometry geometry, double maxDeviation);
        Geometry Intersection(Geometry geometry1, Geometry geometry2);
        Geometry Intersection(Geometry geometry1, Geometry geometry2, GeometryDimensionType resultDimension);
        bool Intersects(Geometry geometry1, Geometry geometry2);
        bool Contains(Geometry containing, Geometry contained);
        bool Within(Geometry contained, Geometry containing);
        bool Touches(Geometry geometry1, Geometry geometry2);
        bool Crosses(Geometry geometry1, Geometry geometry2);
        bool Overlaps(Geometry geometry1, Geometry geometry2);
        Geometry ConvexHull(Geometry geometry);
        Geometry DensifyByLength(Geometry geometry, double maxSegmentLength);
        Geometry ImportFromJson(JsonImportFlags flags, string json);
        string ExportToJson(JsonExportFlags flags, Geometry geometry);
        double GeodeticDistance(Geometry geometry1, Geometry geometry2, LinearUnit distanceUnit, GeodeticCurveType curveType);
        double Length(Geometry geometry);
        double GeodesicLength(Geometry geometry, LinearUnit lengthUnit = null);
        double Distance(Geometry geometry1, Geometry geometry2);
        double GeodesicDistance(Geometry geometry1, Geometry geometry2, LinearUnit distanceUnit = null);
        Geometry Boundary(Geometry geometry);
    }

    public sealed class GeometryEngine : IGeometryEngine
    {
        public static IGeometryEngine Instance { get; } = new GeometryEngine();

        private static readonly N.GeometryFactory Nts = new();

        public Geometry Project(Geometry geometry, SpatialReference outputSpatialReference) =>
            ProjectEx(geometry, ProjectionTransformation.Create(geometry.SpatialReference, outputSpatialReference));

        public Geometry ProjectEx(Geometry geometry, ProjectionTransformation t)
        {
            if (geometry == null) return null;
            var sr = t.OutputSpatialReference ?? geometry.SpatialReference;
            MapPoint P(MapPoint p)
            {
                var (x, y) = t.Transform(p.X, p.Y);
                return new MapPoint(x, y, p.Z, p.M, p.HasZ, p.HasM, sr);
            }
            switch (geometry)
            {
                case MapPoint p: return P(p);
                case Multipoint mp: return new Multipoint(mp.Points.Select(P).ToList(), mp.HasZ, mp.HasM, sr);
                case Multipart m: return Rebuild(m, m.PartPoints.Select(part => (IReadOnlyList<MapPoint>)part.Select(P).ToList()).ToList(), sr);
                case Envelope e:
                    {
                        // The corners and edge midpoints are projected and their extent taken.
                        var pts = new List<MapPoint>();
                        for (int i = 0; i <= 4; i++)
                            for (int j = 0; j <= 4; j++)
                                pts.Add(P(MapPointBuilderEx.CreateMapPoint(e.XMin + e.Width * i / 4, e.YMin + e.Height * j / 4, e.SpatialReference)));
                        return Geometry.ExtentOf(pts, sr);
                    }
                case GeometryBag bag: return new GeometryBag(bag.Geometries.Select(g => ProjectEx(g, t)).ToList(), bag.HasZ, sr);
                default: throw new NotSupportedException($"Projecting a {geometry.GeometryType} is not supported");
            }
        }

        public Geometry Buffer(Geometry geometry, double distance) =>
            FromNts(ToNts(geometry).Buffer(distance), geometry.SpatialReference, GeometryType.Polygon, false);

        /// <summary>
        /// The distance is in metres. A geographic geometry is buffered in the UTM zone of its
        /// centre and projected back.
        /// </summary>
        public Geometry GeodesicBuffer(Geometry geometry, double distance)
        {
            var sr = geometry.SpatialReference;
            // A projected geometry is buffered in the plane here once the metres are turned into
            // its units, and a geographic one in the single UTM zone of its centre. ArcGIS Pro
            // buffers along the ellipsoid instead, so shapes that are large or span zones come out
            // differently.
            if (sr == null || !sr.IsGeographic)
            {
                double metersPerUnit = sr?.Unit.ConversionFactor ?? 1.0;
                return Buffer(geometry, distance / metersPerUnit);
            }
            var c = geometry.Extent.Center;
            int zone = Math.Clamp((int)Math.Floor((c.X + 180) / 6) + 1, 1, 60);
            var utm = SpatialReferenceBuilder.CreateSpatialReference((c.Y >= 0 ? 32600 : 32700) + zone);
            var buffered = Buffer(Project(geometry, utm), distance);
            return Project(buffered, sr);
        }

        /// <summary>
        /// removeDegenerateParts and preserveCurves are ignored in this stub, whereas ArcGIS Pro
        /// honours both.
        /// </summary>
        public Geometry Generalize(Geometry geometry, double maxDeviation, bool removeDegenerateParts = false, bool preserveCurves = false) =>
            Simplify(geometry, maxDeviation, false);

        public Geometry Generalize3D(Geometry geometry, double maxDeviation) => Simplify(geometry, maxDeviation, true);

        public Geometry Intersection(Geometry geometry1, Geometry geometry2)
        {
            var lowest = (GeometryType)Math.Min(Rank(geometry1.GeometryType), Rank(geometry2.GeometryType));
            return FromNts(ToNts(geometry1).Intersection(ToNts(geometry2)), geometry1.SpatialReference, lowest, geometry1.HasZ);
        }

        public Geometry Intersection(Geometry geometry1, Geometry geometry2, GeometryDimensionType resultDimension)
        {
            var type = resultDimension switch
            {
                GeometryDimensionType.EsriGeometry0Dimension => GeometryType.Multipoint,
                GeometryDimensionType.EsriGeometry1Dimension => GeometryType.Polyline,
                _ => GeometryType.Polygon,
            };
            return FromNts(ToNts(geometry1).Intersection(ToNts(geometry2)), geometry1.SpatialReference, type, geometry1.HasZ);
        }

        public bool Intersects(Geometry geometry1, Geometry geometry2) => ToNts(geometry1).Intersects(ToNts(geometry2));
        public bool Contains(Geometry containing, Geometry contained) => ToNts(containing).Covers(ToNts(contained));
        public bool Within(Geometry contained, Geometry containing) => ToNts(containing).Covers(ToNts(contained));
        public bool Touches(Geometry geometry1, Geometry geometry2) => ToNts(geometry1).Touches(ToNts(geometry2));
        public bool Crosses(Geometry geometry1, Geometry geometry2) => ToNts(geometry1).Crosses(ToNts(geometry2));
        public bool Overlaps(Geometry geometry1, Geometry geometry2) => ToNts(geometry1).Overlaps(ToNts(geometry2));

        public Geometry ConvexHull(Geometry geometry)
        {
            var hull = ToNts(geometry).ConvexHull();
            var type = hull is N.Polygon ? GeometryType.Polygon : hull is N.LineString ? GeometryType.Polyline : GeometryType.Point;
            return FromNts(hull, geometry.SpatialReference, type, geometry.HasZ);
        }

        public Geometry DensifyByLength(Geometry geometry, double maxSegmentLength)
        {
            if (geometry is not Multipart mp) return geometry;
            var parts = mp.PartPoints.Select(part =>
            {
                var pts = new List<MapPoint>();
                for (int i = 0; i < part.Count; i++)
                {
                    if (i > 0)
                    {
                        var a = part[i - 1];
                        var b = part[i];
                        int n = (int)Math.Ceiling(Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)) / maxSegmentLength);
                        for (int k = 1; k < n; k++)
                        {
                            double f = (double)k / n;
                            pts.Add(new MapPoint(a.X + f * (b.X - a.X), a.Y + f * (b.Y - a.Y), a.Z + f * (b.Z - a.Z), a.M + f * (b.M - a.M), a.HasZ, a.HasM, a.SpatialReference));
                        }
                    }
                    pts.Add(part[i]);
                }
                return (IReadOnlyList<MapPoint>)pts;
            }).ToList();
            return Rebuild(mp, parts);
        }

        public Geometry ImportFromJson(JsonImportFlags flags, string json) => GeometryJson.Import(json);

        public string ExportToJson(JsonExportFlags flags, Geometry geometry) =>
            GeometryJson.Export(geometry, !flags.HasFlag(JsonExportFlags.JsonExportSkipCRS));

        private static int Rank(GeometryType t) => t switch
        {
            GeometryType.Point or GeometryType.Multipoint => (int)GeometryType.Multipoint,
            GeometryType.Polyline => (int)GeometryType.Polyline,
            _ => (int)GeometryType.Polygon,
        };

        /// <summary>A polyline or polygon like the source, with other parts (and, when given, another spatial reference).</summary>
        private static Multipart Rebuild(Multipart source, IReadOnlyList<IReadOnlyList<MapPoint>> parts, SpatialReference sr = null) => source is Polygon
            ? new Polygon(parts, source.HasZ, source.HasM, sr ?? source.SpatialReference)
            : new Polyline(parts, source.HasZ, source.HasM, sr ?? source.SpatialReference);

        private static Geometry Simplify(Geometry geometry, double tolerance, bool in3D)
        {
            if (geometry is not Multipart mp) return geometry;
            var parts = mp.PartPoints.Select(part =>
            {
                if (part.Count < 3) return part;
                var keep = new bool[part.Count];
                keep[0] = keep[^1] = true;
                DouglasPeucker(part, 0, part.Count - 1, tolerance, in3D, keep);
                return (IReadOnlyList<MapPoint>)part.Where((_, i) => keep[i]).ToList();
            }).ToList();
            return Rebuild(mp, parts);
        }

        private static void DouglasPeucker(IReadOnlyList<MapPoint> pts, int first, int last, double tolerance, bool in3D, bool[] keep)
        {
            if (last <= first + 1) return;
            var a = pts[first];
            var b = pts[last];
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = in3D ? b.Z - a.Z : 0;
            double len2 = dx * dx + dy * dy + dz * dz;
            int index = -1;
            double max = 0;
            for (int i = first + 1; i < last; i++)
            {
                var p = pts[i];
                double px = p.X - a.X, py = p.Y - a.Y, pz = in3D ? p.Z - a.Z : 0;
                double f = len2 > 0 ? Math.Clamp((px * dx + py * dy + pz * dz) / len2, 0, 1) : 0;
                double ex = px - f * dx, ey = py - f * dy, ez = pz - f * dz;
                double d = Math.Sqrt(ex * ex + ey * ey + ez * ez);
                if (d > max) { max = d; index = i; }
            }
            if (index >= 0 && max > tolerance)
            {
                keep[index] = true;
                DouglasPeucker(pts, first, index, tolerance, in3D, keep);
                DouglasPeucker(pts, index, last, tolerance, in3D, keep);
            }
        }

        private static N.Coordinate C(MapPoint p) => p.HasZ ? new N.CoordinateZ(p.X, p.Y, p.Z) : new N.Coordinate(p.X, p.Y);

        internal static N.Geometry ToNts(Geometry g)
        {
            switch (g)
            {
                case MapPoint p: return Nts.CreatePoint(C(p));
                case Multipoint mp: return Nts.CreateMultiPoint(mp.Points.Select(p => Nts.CreatePoint(C(p))).ToArray());
                case Envelope e: return Nts.ToGeometry(new N.Envelope(e.XMin, e.XMax, e.YMin, e.YMax));
                case Polyline pl:
                    return Nts.CreateMultiLineString(pl.PartPoints.Where(p => p.Count >= 2).Select(p => Nts.CreateLineString(p.Select(C).ToArray())).ToArray());
                case Polygon pg:
                    {
                        // Esri rings: clockwise ones are shells, counter-clockwise ones are holes
                        // of the shell that holds them.
                        var rings = pg.PartPoints.Where(p => p.Count >= 4).Select(p => Nts.CreateLinearRing(p.Select(C).ToArray())).ToList();
                        var shells = rings.Where(r => !NetTopologySuite.Algorithm.Orientation.IsCCW(r.CoordinateSequence)).ToList();
                        var holes = rings.Except(shells).ToList();
                        if (shells.Count == 0) { shells = holes; holes = new(); }
                        var polys = shells.Select(s =>
                        {
                            var shellPoly = Nts.CreatePolygon(s);
                            var own = holes.Where(h => shellPoly.Contains(Nts.CreatePoint(h.Coordinates[0]))).ToArray();
                            return Nts.CreatePolygon(s, own);
                        }).ToArray();
                        return Nts.CreateMultiPolygon(polys);
                    }
                case GeometryBag bag: return Nts.CreateGeometryCollection(bag.Geometries.Select(ToNts).ToArray());
                default: throw new NotSupportedException($"{g.GeometryType} is not supported by the geometry engine");
            }
        }

        internal static Geometry FromNts(N.Geometry g, SpatialReference sr, GeometryType type, bool hasZ)
        {
            MapPoint P(N.Coordinate c) => new(c.X, c.Y, hasZ && !double.IsNaN(c.Z) ? c.Z : 0, double.NaN, hasZ, false, sr);
            var flat = Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).Where(x => !x.IsEmpty).ToList();
            switch (type)
            {
                case GeometryType.Point:
                    return flat.Count == 1 && flat[0] is N.Point pt ? P(pt.Coordinate)
                        : new Multipoint(flat.SelectMany(x => x.Coordinates).Select(P).ToList(), hasZ, false, sr);
                case GeometryType.Multipoint:
                    return new Multipoint(flat.SelectMany(x => x.Coordinates).Select(P).ToList(), hasZ, false, sr);
                case GeometryType.Polyline:
                    return new Polyline(flat.OfType<N.LineString>().Select(l => (IReadOnlyList<MapPoint>)l.Coordinates.Select(P).ToList()).ToList(), hasZ, false, sr);
                default:
                    {
                        var rings = new List<IReadOnlyList<MapPoint>>();
                        foreach (var poly in flat.OfType<N.Polygon>())
                        {
                            // Back to Esri order: shells clockwise, holes counter-clockwise.
                            var shell = poly.Shell.Coordinates;
                            if (NetTopologySuite.Algorithm.Orientation.IsCCW(shell)) shell = Enumerable.Reverse(shell).ToArray();
                            rings.Add(shell.Select(P).ToList());
                            foreach (var hole in poly.Holes)
                            {
                                var h = hole.Coordinates;
                                if (!NetTopologySuite.Algorithm.Orientation.IsCCW(h)) h = Enumerable.Reverse(h).ToArray();
                                rings.Add(h.Select(P).ToList());
                            }
                        }
                        return new Polygon(rings, hasZ, false, sr);
                    }
            }
        }

        /// <summary>
        /// The distance between the points on the ellipsoid of their geographic coordinate system
        /// (WGS 84 when they have none), by Vincenty's inverse formula; Loxodrome and the other curve
        /// types are taken as the geodesic.
        /// </summary>
        public double GeodeticDistance(Geometry geometry1, Geometry geometry2, LinearUnit distanceUnit, GeodeticCurveType curveType)
        {
            var sr = geometry1.SpatialReference ?? geometry2.SpatialReference;
            var gcs = sr?.CoordinateSystem switch
            {
                GeographicCoordinateSystem g => g,
                ProjectedCoordinateSystem p => p.GeographicCoordinateSystem,
                _ => GeographicCoordinateSystem.WGS84,
            };
            var geographic = sr != null && sr.IsGeographic ? sr : SpatialReferences.WGS84;
            if (sr != null && !sr.IsGeographic && sr.CoordinateSystem is ProjectedCoordinateSystem)
                geographic = SpatialReferenceBuilder.CreateSpatialReference(gcs.WKT);
            var a = (MapPoint)Project(geometry1.Extent.Center, geographic);
            var b = (MapPoint)Project(geometry2.Extent.Center, geographic);
            double meters = Vincenty(gcs.HorizontalDatum.Ellipsoid, a.Y, a.X, b.Y, b.X);
            return meters / (distanceUnit?.ConversionFactor ?? 1.0);
        }

        private static double Vincenty(Ellipsoid ellipsoid, double lat1, double lon1, double lat2, double lon2)
        {
            double a = ellipsoid.SemiMajorAxis, f = 1 / ellipsoid.InverseFlattening, b = a * (1 - f);
            double rad = Math.PI / 180;
            double L = (lon2 - lon1) * rad;
            double U1 = Math.Atan((1 - f) * Math.Tan(lat1 * rad)), U2 = Math.Atan((1 - f) * Math.Tan(lat2 * rad));
            double sinU1 = Math.Sin(U1), cosU1 = Math.Cos(U1), sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);
            double lambda = L, sigma = 0, sinSigma = 0, cosSigma = 1, cos2Alpha = 1, cos2SigmaM = 0;
            for (int i = 0; i < 200; i++)
            {
                double sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt(Math.Pow(cosU2 * sinLambda, 2) + Math.Pow(cosU1 * sinU2 - sinU1 * cosU2 * cosLambda, 2));
                if (sinSigma == 0) return 0;
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cos2Alpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cos2Alpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / cos2Alpha : 0;
                double C = f / 16 * cos2Alpha * (4 + f * (4 - 3 * cos2Alpha));
                double previous = lambda;
                lambda = L + (1 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                if (Math.Abs(lambda - previous) < 1e-12) break;
            }
            double u2 = cos2Alpha * (a * a - b * b) / (b * b);
            double A = 1 + u2 / 16384 * (4096 + u2 * (-768 + u2 * (320 - 175 * u2)));
            double B = u2 / 1024 * (256 + u2 * (-128 + u2 * (74 - 47 * u2)));
            double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
            return b * A * (sigma - deltaSigma);
        }

        /// <summary>The planar length (a polygon's perimeter), in the spatial reference's units.</summary>
        public double Length(Geometry geometry) => ToNts(geometry).Length;

        /// <summary>The length along the ellipsoid, vertex to vertex, in metres unless a unit is given.</summary>
        public double GeodesicLength(Geometry geometry, LinearUnit lengthUnit = null)
        {
            double length = 0;
            if (geometry is Multipart mp)
            {
                foreach (var part in mp.PartPoints)
                {
                    for (int i = 1; i < part.Count; i++)
                        length += GeodeticDistance(part[i - 1], part[i], lengthUnit, GeodeticCurveType.Geodesic);
                }
            }
            return length;
        }

        /// <summary>The planar distance between the nearest points of the two geometries.</summary>
        public double Distance(Geometry geometry1, Geometry geometry2) => ToNts(geometry1).Distance(ToNts(geometry2));

        /// <summary>The distance between two points along the ellipsoid, in metres unless a unit is given.</summary>
        public double GeodesicDistance(Geometry geometry1, Geometry geometry2, LinearUnit distanceUnit = null) =>
            GeodeticDistance(geometry1, geometry2, distanceUnit, GeodeticCurveType.Geodesic);

        /// <summary>A polygon's rings or a polyline's end points; a point has an empty boundary.</summary>
        public Geometry Boundary(Geometry geometry) => geometry switch
        {
            Polygon pg => new Polyline(pg.PartPoints, pg.HasZ, pg.HasM, pg.SpatialReference),
            Envelope e => Boundary(PolygonBuilderEx.CreatePolygon(e.AllPoints, e.SpatialReference)),
            Polyline pl => new Multipoint(pl.PartPoints.Where(p => p.Count > 0 && (p[0].X != p[^1].X || p[0].Y != p[^1].Y))
                .SelectMany(p => new[] { p[0], p[^1] }).ToList(), pl.HasZ, pl.HasM, pl.SpatialReference),
            _ => new Multipoint(new List<MapPoint>(), geometry.HasZ, geometry.HasM, geometry.SpatialReference),
        };
    }
}
