/*
 * Ranks every point feature in a Wells feature class by its distance from a picked location.
 * RankAsync only moves Rank onto the main CIM thread through QueuedTask. Rank opens the file
 * geodatabase named by the path and brings the candidate into the wells' spatial reference once.
 * It then measures each well in meters, geodesically for geographic references and by scaled
 * straight-line distance otherwise, and returns the list nearest first. Features whose shape is
 * not a MapPoint are skipped.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;


namespace Cyvelio.CsvScanner {

    /// <summary>
    /// Read-only helper. Given the user-picked VDS location in the Log
    /// Dataset SR, project it into the Wells SR and return all wells sorted by
    /// distance in meters ascending — geodetic for geographic SRs, planar
    /// (converted from map linear units) otherwise.
    /// </summary>
    public static class WellsProximityRanker {

        public static Task<IReadOnlyList<WellCandidate>> RankAsync(
            string wellsFcPath,
            MapPoint candidateInLogSr,
            CancellationToken ct) {
            return QueuedTask.Run(() => Rank(wellsFcPath, candidateInLogSr, ct));
        }

        public static IReadOnlyList<WellCandidate> Rank(
            string wellsFcPath,
            MapPoint candidateInLogSr,
            CancellationToken ct) {

            ct.ThrowIfCancellationRequested();

            var (gdbPath, fcName) = SplitPath(wellsFcPath);
            using var gdb = new Geodatabase(
                new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
            using var fc = gdb.OpenDataset<FeatureClass>(fcName);
            var wellsSr = fc.GetDefinition().GetSpatialReference();

            // Projection is skipped when both references share a WKID, and a candidate with no
            // reference is always projected. Both distance helpers assume their two points are in
            // wellsSr.
            var candidateInWellsSr = (candidateInLogSr.SpatialReference is not null &&
                                      candidateInLogSr.SpatialReference.Wkid == wellsSr.Wkid)
                ? candidateInLogSr
                : (MapPoint)GeometryEngine.Instance.Project(candidateInLogSr, wellsSr);

            var results = new List<WellCandidate>();
            using var cursor = fc.Search(null, false);
            while (cursor.MoveNext()) {
                // Cancellation is checked per row, so a long scan stops between features and the
                // partial list is lost with the exception.
                ct.ThrowIfCancellationRequested();
                using var row = (Feature)cursor.Current;
                if (row.GetShape() is not MapPoint wellPt) continue;

                double distMeters = wellsSr.IsGeographic
                    ? GeodesicDistanceMeters(candidateInWellsSr, wellPt)
                    : PlanarDistanceMeters(candidateInWellsSr, wellPt, wellsSr);

                results.Add(new WellCandidate(
                    row["WellId"]?.ToString() ?? "",
                    row["WellName"]?.ToString() ?? "",
                    wellPt.X, wellPt.Y, distMeters));
            }

            // List.Sort is not stable, so wells at equal distance can come back in any order.
            results.Sort((a, b) => a.DistanceMeters.CompareTo(b.DistanceMeters));
            return results;
        }

        private static double GeodesicDistanceMeters(MapPoint a, MapPoint b) {
            // GeodeticDistance returns the answer in the caller-specified
            // linear unit. Meters is what we want.
            return GeometryEngine.Instance.GeodeticDistance(
                a, b, LinearUnit.Meters, GeodeticCurveType.Geodesic);
        }

        private static double PlanarDistanceMeters(
            MapPoint a, MapPoint b, SpatialReference sr) {
            // Z is ignored, and ConversionFactor gives meters per map unit. For example, dx 300
            // and dy 400 in feet give 500 × 0.3048 = 152.4 m.
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double mapUnits = Math.Sqrt(dx * dx + dy * dy);
            return mapUnits * sr.Unit.ConversionFactor;
        }

        private static (string gdbPath, string fcName) SplitPath(string fcPath) {
            // Forward slashes become backslashes and the path is split at the last one, so
            // "C:/data/w.gdb/Wells" gives ("C:\data\w.gdb", "Wells"). A path with no separator
            // throws.
            var normalized = fcPath.Replace('/', '\\');
            int last = normalized.LastIndexOf('\\');
            if (last < 0) throw new ArgumentException("Invalid FC path: " + fcPath);
            return (normalized.Substring(0, last), normalized.Substring(last + 1));
        }
    }
}
