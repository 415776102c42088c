// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Geometry spatial references): a WKID and/or
// WKT, with the coordinate system behind it (ProjNET) for the ones it knows: WGS84, Web
// Mercator, WGS84 UTM zones and any WKT it can parse.
using System.Text.Json.Nodes;
using ProjNet.CoordinateSystems;

namespace ArcGIS.Core.Geometry
{
    /// <summary>
    /// Spatial references know a coordinate system only for the few WKIDs listed and for WKT that
    /// ProjNET parses. An unknown WKID or unreadable WKT still yields a reference, just one that
    /// cannot project, where ArcGIS Pro would reject it.
    /// </summary>
    public class Unit
    {
        internal Unit(string name, double conversionFactor) { Name = name; ConversionFactor = conversionFactor; }
        public string Name { get; }
        /// <summary>Metres (linear) or radians (angular) per unit.</summary>
        public double ConversionFactor { get; }
        public override string ToString() => Name;
    }

    public class LinearUnit : Unit
    {
        internal LinearUnit(string name, double metersPerUnit) : base(name, metersPerUnit) { }
        public static LinearUnit Meters { get; } = new("Meter", 1.0);
        public static LinearUnit Feet { get; } = new("Foot", 0.3048);
        /// <summary>
        /// Only four unit codes are known here, while ArcGIS Pro knows many more.
        /// </summary>
        public static LinearUnit CreateLinearUnit(int wkid) => wkid switch
        {
            9001 => Meters,
            9002 => Feet,
            9003 => new LinearUnit("Foot_US", 1200.0 / 3937.0),
            9036 => new LinearUnit("Kilometer", 1000.0),
            _ => throw new ArgumentException($"Unknown linear unit {wkid}"),
        };
    }

    public class AngularUnit : Unit
    {
        internal AngularUnit(string name, double radiansPerUnit) : base(name, radiansPerUnit) { }
        public static AngularUnit Degrees { get; } = new("Degree", Math.PI / 180.0);
    }

    public sealed class SpatialReference
    {
        private SpatialReference(int wkid, int latestWkid, string wkt, CoordinateSystem cs, string name)
        {
            Wkid = wkid;
            LatestWkid = latestWkid;
            CoordinateSystem = cs;
            Wkt = string.IsNullOrEmpty(wkt) ? cs?.WKT ?? "" : wkt;
            Name = name ?? cs?.Name ?? (wkid != 0 ? $"WKID {wkid}" : "Unknown");
        }

        internal CoordinateSystem CoordinateSystem { get; }
        public int Wkid { get; }
        internal int LatestWkid { get; }
        public string Wkt { get; }
        public string Name { get; }
        public bool IsGeographic => CoordinateSystem is GeographicCoordinateSystem;
        public Unit Unit => CoordinateSystem switch
        {
            GeographicCoordinateSystem => AngularUnit.Degrees,
            ProjectedCoordinateSystem p => p.LinearUnit.MetersPerUnit == 1.0 ? LinearUnit.Meters
                : new LinearUnit(p.LinearUnit.Name, p.LinearUnit.MetersPerUnit),
            _ => LinearUnit.Meters,
        };

        public bool IsEqual(SpatialReference other) => IsEqual(other, false);

        /// <summary>
        /// compareVerticalCoordinateSystems is ignored here, unlike ArcGIS Pro, which also compares
        /// the vertical systems when it is true.
        /// </summary>
        public bool IsEqual(SpatialReference other, bool compareVerticalCoordinateSystems)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (Wkid != 0 || other.Wkid != 0)
            {
                return Wkid == other.Wkid || (LatestWkid != 0 && LatestWkid == other.LatestWkid);
            }
            return string.Equals(Wkt, other.Wkt, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => obj is SpatialReference sr && IsEqual(sr);
        public override int GetHashCode() => LatestWkid != 0 ? LatestWkid : Wkid != 0 ? Wkid : Wkt.GetHashCode();

        public string ToJson()
        {
            var o = new JsonObject();
            if (Wkid != 0)
            {
                o["wkid"] = Wkid;
                if (LatestWkid != 0) o["latestWkid"] = LatestWkid;
            }
            else
            {
                o["wkt"] = Wkt;
            }
            return o.ToJsonString();
        }

        public override string ToString() => Name;

        private static readonly CoordinateSystemFactory Factory = new();

        internal static SpatialReference FromWkid(int wkid)
        {
            switch (wkid)
            {
                case 4326:
                    return new SpatialReference(4326, 4326, null, GeographicCoordinateSystem.WGS84, "GCS_WGS_1984");
                case 3857:
                case 102100:
                case 900913:
                    return new SpatialReference(wkid == 3857 ? 3857 : 102100, 3857, null, ProjectedCoordinateSystem.WebMercator, "WGS_1984_Web_Mercator_Auxiliary_Sphere");
            }
            if ((wkid > 32600 && wkid <= 32660) || (wkid > 32700 && wkid <= 32760))
            {
                bool north = wkid < 32700;
                int zone = wkid % 100;
                return new SpatialReference(wkid, wkid, null, ProjectedCoordinateSystem.WGS84_UTM(zone, north), $"WGS_1984_UTM_Zone_{zone}{(north ? "N" : "S")}");
            }
            // A WKID outside the ones above keeps its code, but has no coordinate system to project with.
            return new SpatialReference(wkid, wkid, null, null, null);
        }

        internal static SpatialReference FromWkt(string wkt)
        {
            CoordinateSystem cs = null;
            try { cs = Factory.CreateFromWkt(wkt); } catch (Exception) { }
            // The WKID is the EPSG code of the whole system, when the WKT names one.
            int wkid = cs != null && cs.Authority == "EPSG" && cs.AuthorityCode > 0 ? (int)cs.AuthorityCode : 0;
            return new SpatialReference(wkid, wkid, wkt, cs, cs?.Name);
        }
    }

    public static class SpatialReferenceBuilder
    {
        public static SpatialReference CreateSpatialReference(int wkid) => SpatialReference.FromWkid(wkid);
        public static SpatialReference CreateSpatialReference(string wkt) => SpatialReference.FromWkt(wkt);

        /// <summary>Reads {"wkid": n} / {"latestWkid": n} / {"wkt": "..."}.</summary>
        public static SpatialReference FromJson(string json)
        {
            var node = JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("Invalid spatial reference JSON");
            return FromJsonObject(node);
        }

        internal static SpatialReference FromJsonObject(JsonObject node)
        {
            if (node["wkid"] is JsonNode w) return SpatialReference.FromWkid(w.GetValue<int>());
            if (node["latestWkid"] is JsonNode lw) return SpatialReference.FromWkid(lw.GetValue<int>());
            if (node["wkt"] is JsonNode wkt) return SpatialReference.FromWkt(wkt.GetValue<string>());
            throw new ArgumentException("Spatial reference JSON has no wkid or wkt");
        }
    }

    public static class SpatialReferences
    {
        public static SpatialReference WGS84 => SpatialReference.FromWkid(4326);
    }
}
