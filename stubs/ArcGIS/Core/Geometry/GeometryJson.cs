// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry JSON): reads and writes the Esri
// JSON form of points, multipoints, polylines, polygons and envelopes.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ArcGIS.Core.Geometry
{
    /// <summary>
    /// Reads and writes Esri JSON. Export uses only the skip-CRS flag, and import ignores its flags
    /// entirely.
    /// </summary>
    [Flags]
    public enum JsonImportFlags
    {
        JsonImportDefaults = 0,
        JSONImportDefaults = 0,
    }

    [Flags]
    public enum JsonExportFlags
    {
        JsonExportSkipCRS = 1,
    }

    internal static class GeometryJson
    {
        internal static string Export(Geometry g, bool includeSpatialReference)
        {
            var o = new JsonObject();
            switch (g)
            {
                case MapPoint p:
                    o["x"] = p.IsEmpty ? null : p.X;
                    o["y"] = p.IsEmpty ? null : p.Y;
                    if (p.HasZ) o["z"] = p.Z;
                    if (p.HasM) o["m"] = p.M;
                    break;
                case Envelope e:
                    o["xmin"] = e.IsEmpty ? null : e.XMin;
                    o["ymin"] = e.IsEmpty ? null : e.YMin;
                    o["xmax"] = e.IsEmpty ? null : e.XMax;
                    o["ymax"] = e.IsEmpty ? null : e.YMax;
                    if (e.HasZ) { o["zmin"] = e.ZMin; o["zmax"] = e.ZMax; }
                    break;
                case Multipoint mp:
                    Flags(o, g);
                    o["points"] = Coords(mp.Points, g);
                    break;
                case Polyline pl:
                    Flags(o, g);
                    o["paths"] = new JsonArray(pl.PartPoints.Select(part => (JsonNode)Coords(part, g)).ToArray());
                    break;
                case Polygon pg:
                    Flags(o, g);
                    o["rings"] = new JsonArray(pg.PartPoints.Select(part => (JsonNode)Coords(part, g)).ToArray());
                    break;
                default:
                    throw new NotSupportedException($"JSON export of {g.GeometryType} is not supported");
            }
            if (includeSpatialReference && g.SpatialReference != null)
            {
                o["spatialReference"] = JsonNode.Parse(g.SpatialReference.ToJson());
            }
            return o.ToJsonString();
        }

        private static void Flags(JsonObject o, Geometry g)
        {
            if (g.HasZ) o["hasZ"] = true;
            if (g.HasM) o["hasM"] = true;
        }

        private static JsonArray Coords(IEnumerable<MapPoint> points, Geometry g) =>
            new(points.Select(p =>
            {
                var a = new JsonArray(p.X, p.Y);
                if (g.HasZ) a.Add(p.Z);
                if (g.HasM) a.Add(p.M);
                return (JsonNode)a;
            }).ToArray());

        internal static Geometry Import(string json, GeometryType? expected = null)
        {
            var o = JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("Invalid geometry JSON");
            SpatialReference sr = o["spatialReference"] is JsonObject so ? SpatialReferenceBuilder.FromJsonObject(so) : null;
            bool hasZ = o["hasZ"]?.GetValue<bool>() ?? false;
            bool hasM = o["hasM"]?.GetValue<bool>() ?? false;
            Geometry result;
            if (o.ContainsKey("x"))
            {
                double x = Num(o["x"]), y = Num(o["y"]);
                result = o.ContainsKey("m") ? MapPointBuilderEx.CreateMapPoint(x, y, Num(o["z"], 0), Num(o["m"]), sr)
                    : o.ContainsKey("z") ? MapPointBuilderEx.CreateMapPoint(x, y, Num(o["z"]), sr)
                    : MapPointBuilderEx.CreateMapPoint(x, y, sr);
            }
            else if (o.ContainsKey("xmin"))
            {
                result = new Envelope(Num(o["xmin"]), Num(o["ymin"]), Num(o["xmax"]), Num(o["ymax"]), Num(o["zmin"], 0), Num(o["zmax"], 0), sr, o.ContainsKey("zmin"));
            }
            else if (o["points"] is JsonArray pts)
            {
                result = new Multipoint(Points(pts, hasZ, hasM, sr), hasZ, hasM, sr);
            }
            else if (o["paths"] is JsonArray paths)
            {
                result = new Polyline(paths.Select(p => Points((JsonArray)p, hasZ, hasM, sr)).ToList(), hasZ, hasM, sr);
            }
            else if (o["rings"] is JsonArray rings)
            {
                result = new Polygon(rings.Select(p => Points((JsonArray)p, hasZ, hasM, sr)).ToList(), hasZ, hasM, sr);
            }
            else
            {
                // curvePaths and curveRings end up here in this stub, though ArcGIS Pro reads
                // them.
                throw new ArgumentException("Unrecognised geometry JSON");
            }
            if (expected.HasValue && result.GeometryType != expected.Value)
            {
                throw new ArgumentException($"JSON holds a {result.GeometryType}, not a {expected.Value}");
            }
            return result;
        }

        private static IReadOnlyList<MapPoint> Points(JsonArray coords, bool hasZ, bool hasM, SpatialReference sr) =>
            coords.Select(c =>
            {
                var a = (JsonArray)c;
                double z = hasZ && a.Count > 2 ? Num(a[2]) : 0;
                double m = hasM ? Num(a[hasZ ? 3 : 2], double.NaN) : double.NaN;
                return new MapPoint(Num(a[0]), Num(a[1]), z, m, hasZ, hasM, sr);
            }).ToList();

        private static double Num(JsonNode n, double fallback = double.NaN)
        {
            if (n == null) return fallback;
            var v = n.AsValue();
            if (v.TryGetValue<double>(out var d)) return d;
            return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
        }
    }
}
