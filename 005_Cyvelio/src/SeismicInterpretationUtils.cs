/*
 * Builds seismic interpretation features in an output feature class by relating input data to
 * seismic lines read from a feature class with "Droid" and "Name" fields. There are three routes.
 * Scattered 3D points are projected onto every seismic line within a distance, ordered along the
 * line and joined into polylines that break at large gaps. Whole input features are assigned to
 * the seismic line whose farthest vertex is nearest (minimax) and snapped onto it. Raster values
 * are sampled at each seismic line vertex and used as Z. Every route ends in
 * WriteInterpretationFeature, which stores SeismicId, InterpretationType, Name and the shape as
 * one new row.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Cyvelio {
    public class SeismicInterpretationUtils {
        /// <summary>
        /// Per-seismic-line accumulator used by createSeismicInterpretationFromPoints: the
        /// projection line, its Droid and Name, and the input points that projected onto it within
        /// range.
        /// </summary>
        class InterpretationInternal {
            public ProjectLineGeometry seismicProjectionLine;
            public string seismicId;
            public string name;
            /// <summary>
            /// Each entry holds lineX as x and pathDist as y from WorldCoordinateProjectToLine, so
            /// the list lives in the line's own 2D coordinates until
            /// ProjectPolylineToWorldCoordinates maps the finished polyline back.
            /// </summary>
            public List<Vector2D> interpretationPoints;
        }

        /// <summary>
        /// Every input point is tested against every seismic line, so one point can feed several
        /// lines and the work grows as points times lines; lines that collect fewer than two points
        /// produce no feature.
        /// </summary>
        public static void createSeismicInterpretationFromPoints(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, System.Collections.Generic.IEnumerable<ArcGIS.Core.Geometry.MapPoint> inputPoints, double maxProjectionDistance) {
            using (TableConnectionBase featureClassConnection = ProInputItemLoader.instance.getFeatureClassConnection(SeismicFeatureClass)) {
                var seismicFeatureClass = featureClassConnection.featureClass;
                var sref = seismicFeatureClass.GetDefinition().GetSpatialReference();

                using (TableConnectionBase interpretationFeatureClassConnection = ProInputItemLoader.instance.getFeatureClassConnection(SeismicInterpretationFeatureClass)) {
                    var interpretationFeatureClass = interpretationFeatureClassConnection.featureClass;

                    var features = FeatureClassUtils.FeatureClassQueryFeatures(seismicFeatureClass, "1=1", new List<string>() { "Droid", "Name" }, true, null, null, SpatialRelationship.Undefined, 0.0, 0.0, false, false);

                    List<InterpretationInternal> interpretations = new List<InterpretationInternal>();

                    foreach (var feature in features) {
                        var geom = feature.GetShape();
                        string droid = feature["Droid"].ToString();
                        string name = feature["Name"]?.ToString() ?? "";
                        ProjectLineGeometry projectLine = ProjectLineGeometry.CreateProjectLineGeometry(geom as Polyline);

                        var interpretationPoints = new List<Vector2D>();
                        interpretations.Add(new InterpretationInternal() { seismicProjectionLine = projectLine, seismicId = droid, name = name, interpretationPoints = interpretationPoints });
                    }

                    foreach (var point in inputPoints) {
                        foreach (var projectionLine in interpretations) {
                            var result = projectionLine.seismicProjectionLine.WorldCoordinateProjectToLine(point.X, point.Y, point.Z, maxProjectionDistance);
                            // A null result means the point is outside maxProjectionDistance for
                            // this line.
                            if (result == null) continue;
                            var projectPoint = result.Value;
                            // Keeps points whose distance is not greater than the limit; because
                            // any comparison with NaN is false, a NaN distance also passes this
                            // test.
                            if (!(projectPoint.distToLine > maxProjectionDistance)) {
                                projectionLine.interpretationPoints.Add(new Vector2D(projectPoint.lineX, projectPoint.pathDist));
                            }
                        }
                    }

                    foreach (var interpretation in interpretations) {
                        // At least two points are needed to make a segment, and
                        // CalculateMedianDistance needs two to yield a spacing.
                        if (interpretation.interpretationPoints.Count > 1) {
                            // Sorting by lineX orders the points along the seismic line;
                            // CalculateMedianDistance and CreatePolylineGeometry both rely on this
                            // ascending order.
                            interpretation.interpretationPoints.Sort((Vector2D a, Vector2D b) => a.x.CompareTo(b.x));

                            // Gaps wider than 1.75 times the typical spacing split the polyline.
                            // Example: x = 0, 10, 20, 100 gives gaps 10, 10, 80, median 10, clip
                            // 17.5, so the 80 gap breaks and the lone last point is dropped.
                            var clipDistance = CalculateMedianDistance(interpretation.interpretationPoints) * 1.75;

                            var polyline = CreatePolylineGeometry(interpretation.interpretationPoints, clipDistance, sref);

                            // Parts shorter than twice the projection distance are discarded; the
                            // returned parts carry only X and Y.
                            polyline = RemoveShortParts(polyline, maxProjectionDistance * 2, sref);

                            // Maps the polyline from line coordinates back to world coordinates; a
                            // null result writes nothing for this line.
                            var polyline3d = interpretation.seismicProjectionLine.ProjectPolylineToWorldCoordinates(polyline);

                            if (polyline3d != null) {
                                WriteInterpretationFeature(interpretationFeatureClass, polyline3d, interpretation.seismicId, "SingleFeature", interpretation.name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Create seismic interpretation polylines by projecting each non-point feature from the input
        /// feature class onto the closest seismic line, using a minimax algorithm.
        /// </summary>
        public static List<string> createSeismicInterpolationPerFeature(
            ProInputItem SeismicInterpretationFeatureClass,
            ProInputItem SeismicFeatureClass,
            ProInputItem inputFeatureClass,
            double maxProjectionDistance,
            bool singleFeature) {

            // Collects one message per problem feature; those features are still written, and the
            // list is returned to the caller.
            var errors = new List<string>();

            using (TableConnectionBase seismicConn = ProInputItemLoader.instance.getFeatureClassConnection(SeismicFeatureClass)) {
                var seismicFc = seismicConn.featureClass;
                var sref = seismicFc.GetDefinition().GetSpatialReference();

                using (TableConnectionBase interpConn = ProInputItemLoader.instance.getFeatureClassConnection(SeismicInterpretationFeatureClass))
                using (TableConnectionBase inputConn = ProInputItemLoader.instance.getFeatureClassConnection(inputFeatureClass)) {
                    var interpFc = interpConn.featureClass;
                    var inputFc = inputConn.featureClass;

                    // Build a projection line for each seismic line
                    var seismicLines = new List<(ProjectLineGeometry projLine, string droid, string name)>();
                    foreach (var feature in FeatureClassUtils.FeatureClassQueryFeatures(seismicFc, "1=1", new List<string>() { "Droid", "Name" }, true, null, null, SpatialRelationship.Undefined, 0.0, 0.0, false, false)) {
                        // Only polyline shapes become projection lines, so indices into
                        // seismicLines count only those features.
                        if (!(feature.GetShape() is Polyline polyline)) continue;
                        string droid = feature["Droid"]?.ToString() ?? "";
                        // Name is optional here and becomes an empty string when the field or
                        // value is missing.
                        string name = feature.FindField("Name") != -1 ? (feature["Name"]?.ToString() ?? "") : "";
                        seismicLines.Add((ProjectLineGeometry.CreateProjectLineGeometry(polyline), droid, name));
                    }

                    string interpType = singleFeature ? "SingleFeature" : "MultiFeature";
                    // Read and filled only when singleFeature is true, so each Droid takes at most
                    // one assigned input feature.
                    var assignedSeismicLines = new HashSet<string>(); // Droids of seismic lines already assigned (SingleFeature mode)

                    // The field list argument is null here, unlike the seismic query, which names
                    // Droid and Name.
                    foreach (var feature in FeatureClassUtils.FeatureClassQueryFeatures(inputFc, "1=1", null, true, null, null, SpatialRelationship.Undefined, 0.0, 0.0, false, false)) {
                        var shape = feature.GetShape();
                        if (shape == null) continue;

                        long oid = feature.GetObjectID();

                        // Get all vertices from the geometry
                        var vertices = FeatureClassUtils.GetPointsFromGeometry(shape).ToList();
                        if (vertices.Count == 0) continue;

                        // For each seismic line compute the maximum vertex distance (minimax criterion)
                        var minimaxDistances = new List<(int lineIndex, double maxDist)>();

                        // For each line, record the largest vertex distance, and drop the line if
                        // any vertex falls out of range. Example: distances 2 and 5 to line A (max
                        // 5) and 3 and 4 to line B (max 4) make B the winner.
                        for (int i = 0; i < seismicLines.Count; i++) {
                            var projLine = seismicLines[i].projLine;
                            double maxDist = 0.0;
                            bool allWithinRange = true;

                            foreach (var pt in vertices) {
                                // A vertex without Z is projected with Z = 0.
                                double ptZ = pt.HasZ ? pt.Z : 0.0;
                                var proj = projLine.WorldCoordinateProjectToLine(pt.X, pt.Y, ptZ, maxProjectionDistance);
                                if (proj == null) {
                                    allWithinRange = false;
                                    break;
                                }
                                maxDist = Math.Max(maxDist, proj.Value.distToLine);
                            }

                            if (allWithinRange) {
                                minimaxDistances.Add((i, maxDist));
                            }
                        }

                        if (minimaxDistances.Count == 0) {
                            // A feature that fits no line is still written, unchanged, with empty
                            // SeismicId and Name.
                            WriteInterpretationFeature(interpFc, shape, "", interpType, "");
                            errors.Add($"Feature OID {oid}: no seismic line found within max projection distance.");
                            continue;
                        }

                        // Find the minimum of the maxDist values (minimax criterion)
                        double minimax = minimaxDistances.Min(c => c.maxDist);

                        // Create one polyline per seismic line that shares the minimal maxDist
                        var bestLines = minimaxDistances.Where(c => c.maxDist == minimax).ToList();

                        // Ties use exact equality, so several lines with the same maxDist each get
                        // a copy of the feature.
                        foreach (var (lineIdx, _) in bestLines) {
                            var (projLine, droid, name) = seismicLines[lineIdx];

                            // Assignment is first come, first served in query order; a later
                            // feature for the same Droid is written without a seismic link and
                            // reported.
                            if (singleFeature && assignedSeismicLines.Contains(droid)) {
                                // Write the geometry without a seismic line assignment
                                WriteInterpretationFeature(interpFc, shape, "", interpType, "");
                                errors.Add($"Feature OID {oid}: conflict — seismic line '{name}' (ID: {droid}) already has an assigned feature. Written without seismic assignment.");
                                continue;
                            }

                            var newGeom = SnapGeometryToSeismicLine(shape, projLine, sref, maxProjectionDistance);

                            // Falls back to the unsnapped shape if no snapped geometry comes back.
                            WriteInterpretationFeature(interpFc, newGeom ?? shape, droid, interpType, name);

                            // Recorded only after the write, so ties within one feature on
                            // different Droids are all assigned.
                            if (singleFeature) {
                                assignedSeismicLines.Add(droid);
                            }
                        }
                    }
                }

                return errors;
            }
        }

        /// <summary>
        /// Project all points from a points feature class onto seismic lines and create interpretation polylines.
        /// </summary>
        public static void createSeismicInterpolationFromPointsFeatureClass(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, ProInputItem pointsInputItem, double maxProjectionDistance) {
            // Reads every feature of the points input as MapPoints and hands them to
            // createSeismicInterpretationFromPoints, which opens its own connections to the
            // seismic and output classes.
            using (TableConnectionBase pointsFCConn = ProInputItemLoader.instance.getFeatureClassConnection(pointsInputItem)) {
                var pointsFeatureClass = pointsFCConn.featureClass;
                using (TableConnectionBase seismicFcConn = ProInputItemLoader.instance.getFeatureClassConnection(SeismicFeatureClass)) {
                    var seismicFeatureClass = seismicFcConn.featureClass;
                    var points = FeatureClassUtils.GetPointsFromFeatures(FeatureClassUtils.FeatureClassQueryFeatures(pointsFeatureClass, "1=1", null, false, null, null, SpatialRelationship.Undefined, 0.0, 0.0, false, false));
                    createSeismicInterpretationFromPoints(SeismicInterpretationFeatureClass, SeismicFeatureClass, points, maxProjectionDistance);
                }
            }
        }

        /// <summary>
        /// Create seismic interpretation polylines from a raster.
        /// At each vertex of each seismic line, the raster is queried and the vertex gets the raster value as Z.
        /// Vertices without a raster value cause the creation of a new polyline part.
        /// </summary>
        public static void createSeismicInterpolationFromRaster(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, ProInputItem rasterItem) {
            using (TableConnectionBase outputFcConn = ProInputItemLoader.instance.getFeatureClassConnection(SeismicInterpretationFeatureClass)) {
                var outputSr = FeatureClassUtils.getFeatureClassSpatialReference(outputFcConn.featureClass);

                using (RasterConnectionBase rasterConn = ProInputItemLoader.instance.getRasterConnection(rasterItem)) {
                    var raster = rasterConn.getRaster();
                    // Gives the raster the output feature class's spatial reference before the
                    // buffer is built over it.
                    raster.SetSpatialReference(outputSr);
                    var rasterBuffer = new RasterDatasetRasterBuffer(raster);
                    createSeismicInterpretationFromRasterBuffer(SeismicInterpretationFeatureClass, SeismicFeatureClass, rasterBuffer);
                }
            }
        }

        /// <summary>
        /// Writes exactly one feature per seismic line, made of the runs of vertices that have
        /// raster values; a line with no values at all still gets a row, whose shape is an empty
        /// polyline.
        /// </summary>
        private static void createSeismicInterpretationFromRasterBuffer(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, RasterDatasetRasterBuffer rasterbuffer) {
            using (TableConnectionBase featureClassConnection = ProInputItemLoader.instance.getFeatureClassConnection(SeismicFeatureClass)) {
                var seismicFeatureClass = featureClassConnection.featureClass;
                var sref = seismicFeatureClass.GetDefinition().GetSpatialReference();

                using (TableConnectionBase interpretationFeatureClassConnection = ProInputItemLoader.instance.getFeatureClassConnection(SeismicInterpretationFeatureClass)) {
                    var interpretationFeatureClass = interpretationFeatureClassConnection.featureClass;

                    foreach (var feature in FeatureClassUtils.FeatureClassQueryFeatures(seismicFeatureClass, "1=1", new List<string>() { "Droid", "Name" }, true, null, null, SpatialRelationship.Undefined, 0.0, 0.0, false, false)) {
                        PolylineBuilder polyBuilder = new PolylineBuilder(sref);
                        // Needed so the raster values kept as Z are stored in the geometry.
                        polyBuilder.HasZ = true;

                        var polyline = feature.GetShape() as Polyline;
                        // The throw stops the loop; rows stored for earlier seismic lines stay in
                        // the output.
                        if (feature.FindField("Droid") == -1 || feature["Droid"] == null) {
                            throw new Exception("Seismic feature class must have a field named 'Droid' with a unique identifier for each feature.");
                        }
                        string droid = feature["Droid"].ToString();
                        string name = "";
                        if (feature.FindField("Name") != -1) {
                            name = feature["Name"]?.ToString() ?? "";
                        }
                        foreach (var part in polyline.Parts) {
                            if (part.Count == 0) continue;

                            // Start a new sub-polyline when missing values are encountered
                            var currentCoords = new List<Coordinate3D>();

                            // The segment loop visits only end vertices, so the part's first
                            // vertex is sampled here. Example: vertices v0, v1, v2 give segments
                            // (v0,v1) and (v1,v2), whose ends are v1 and v2.
                            var startVertex = part.First().StartCoordinate;
                            var value = rasterbuffer.getValueAtCoordinate(startVertex.X, startVertex.Y);
                            if (value != null) {
                                currentCoords.Add(new Coordinate3D(startVertex.X, startVertex.Y, value.Value));
                            }

                            foreach (var seg in part) {
                                var endVertex = seg.EndCoordinate;
                                value = rasterbuffer.getValueAtCoordinate(endVertex.X, endVertex.Y);

                                // Vertex runs with values become separate parts. Example: values
                                // at v0 and v1, none at v2, values at v3 and v4 give parts [v0,v1]
                                // and [v3,v4]; a run of one vertex still becomes its own part.
                                if (value != null) {
                                    currentCoords.Add(new Coordinate3D(endVertex.X, endVertex.Y, value.Value));
                                } else {
                                    // Missing value: finish the current polyline part here
                                    if (currentCoords.Count > 0) {
                                        polyBuilder.AddPart(currentCoords);
                                        currentCoords = new List<Coordinate3D>();
                                    }
                                }
                            }

                            if (currentCoords.Count > 0) {
                                polyBuilder.AddPart(currentCoords);
                            }
                        }

                        WriteInterpretationFeature(interpretationFeatureClass, polyBuilder.ToGeometry(), droid, "SingleFeature", name);
                    }
                }
            }
        }

        // -----------------------------------------------------------------------
        // Private helpers
        // -----------------------------------------------------------------------

        private static void WriteInterpretationFeature(ArcGIS.Core.Data.FeatureClass interpFc, Geometry geometry,
            string seismicId, string interpretationType, string name) {
            // The output class needs SeismicId, InterpretationType and Name fields; the row is
            // created first, then its shape is set and Store persists the change.
            var rowBuffer = interpFc.CreateRowBuffer();
            rowBuffer[rowBuffer.FindField("SeismicId")] = seismicId;
            rowBuffer[rowBuffer.FindField("InterpretationType")] = interpretationType;
            rowBuffer[rowBuffer.FindField("Name")] = name;
            var newFeature = interpFc.CreateRow(rowBuffer);
            newFeature.SetShape(geometry);
            newFeature.Store();
        }

        /// <summary>
        /// Moves each vertex to its projected position on the seismic line, going through line
        /// coordinates and back to world X, Y and Z; vertices out of range are dropped, and if
        /// nothing remains the input geometry is returned unchanged. A missing Z is taken as 0.
        /// </summary>
        private static Geometry SnapGeometryToSeismicLine(Geometry geometry, ProjectLineGeometry projLine,
            SpatialReference sref, double maxProjectionDistance) {
            if (geometry is MapPoint mp) {
                double z = mp.HasZ ? mp.Z : 0.0;
                var result = projLine.WorldCoordinateProjectToLine(mp.X, mp.Y, z, maxProjectionDistance);
                if (result == null) return geometry; // outside range; caller already handles this

                var (wx, wy, wz) = projLine.ProjectedPointToWorldCoordinate(result.Value.lineX, result.Value.pathDist);
                return MapPointBuilderEx.CreateMapPoint(wx, wy, wz, sref);
            }
            if (geometry is Multipoint mpoint) {
                var mb = new MultipointBuilderEx(sref);
                mb.HasZ = true;
                foreach (var pt in mpoint.Points) {
                    double z = pt.HasZ ? pt.Z : 0.0;
                    var result = projLine.WorldCoordinateProjectToLine(pt.X, pt.Y, z, maxProjectionDistance);
                    if (result == null) continue;

                    var (wx, wy, wz) = projLine.ProjectedPointToWorldCoordinate(result.Value.lineX, result.Value.pathDist);
                    mb.AddPoint(MapPointBuilderEx.CreateMapPoint(wx, wy, wz, sref));
                }
                // If every point fell out of range, the original multipoint is kept.
                return mb.IsEmpty ? geometry : mb.ToGeometry();
            }
            if (geometry is Polyline polyline) {
                var pb = new PolylineBuilderEx(sref);
                pb.HasZ = true;
                foreach (var part in polyline.Parts) {
                    if (part.Count == 0) continue;
                    var projPoints = new List<MapPoint>();

                    // Sampled separately because the segment loop below visits only end points.
                    var startPt = part.First().StartPoint;
                    var result = projLine.WorldCoordinateProjectToLine(startPt.X, startPt.Y, startPt.HasZ ? startPt.Z : 0.0, maxProjectionDistance);
                    if (result != null) {
                        var (wx, wy, wz) = projLine.ProjectedPointToWorldCoordinate(result.Value.lineX, result.Value.pathDist);
                        projPoints.Add(MapPointBuilderEx.CreateMapPoint(wx, wy, wz, sref));
                    }

                    foreach (var seg in part) {
                        var endPt = seg.EndPoint;
                        result = projLine.WorldCoordinateProjectToLine(endPt.X, endPt.Y, endPt.HasZ ? endPt.Z : 0.0, maxProjectionDistance);
                        if (result != null) {
                            var (wx, wy, wz) = projLine.ProjectedPointToWorldCoordinate(result.Value.lineX, result.Value.pathDist);
                            projPoints.Add(MapPointBuilderEx.CreateMapPoint(wx, wy, wz, sref));
                        }
                    }

                    // A part with fewer than two projected points cannot form a line and is left
                    // out.
                    if (projPoints.Count > 1)
                        pb.AddPart(projPoints);
                }
                return pb.IsEmpty ? geometry : pb.ToGeometry();
            }
            return geometry; // Polygon or other type – leave unchanged
        }

        /// <summary>
        /// Remove polyline parts whose total length is shorter than <paramref name="minLength"/>.
        /// </summary>
        private static Polyline RemoveShortParts(Polyline polyline, double minLength, SpatialReference sref) {
            // Rebuilds the polyline from X and Y only, so any Z is dropped. Part length is the sum
            // of segment lengths; for example, with minLength 20, parts of length 15 and 30 leave
            // only the 30 part. If every part is short, the result has no parts.
            var pb = new PolylineBuilder(sref);
            foreach (var part in polyline.Parts) {
                if (part.Count == 0) continue;
                double partLength = 0.0;
                foreach (var seg in part) partLength += seg.Length;
                if (partLength < minLength) continue;

                var pts = new List<MapPoint>();
                pts.Add(MapPointBuilderEx.CreateMapPoint(part.First().StartCoordinate.X, part.First().StartCoordinate.Y, sref));
                foreach (var seg in part) {
                    pts.Add(MapPointBuilderEx.CreateMapPoint(seg.EndCoordinate.X, seg.EndCoordinate.Y, sref));
                }
                pb.AddPart(pts);
            }
            return pb.ToGeometry();
        }

        /// <summary>
        /// Return the median distance between consecutive x-values in a sorted list of 2D points.
        /// </summary>
        private static double CalculateMedianDistance(List<Vector2D> points) {
            // Gaps come from consecutive x values, so the input must already be sorted by x.
            // Examples: gaps [2, 4, 10] give 4; gaps [2, 4, 6, 10] give (4 + 6) / 2 = 5. Fewer
            // than two points give 0; a median of 0 from repeated x values makes every positive
            // gap a break.
            var distances = new List<double>();
            for (int i = 1; i < points.Count; i++) {
                double dist = points[i].x - points[i - 1].x;
                distances.Add(dist);
            }
            distances.Sort();

            int count = distances.Count;
            if (count == 0) return 0.0;
            if (count % 2 == 0) return (distances[count / 2 - 1] + distances[count / 2]) / 2.0;
            return distances[count / 2];
        }

        /// <summary>
        /// Build a polyline geometry from consecutive 2D points, breaking at gaps larger than clipDistance.
        /// </summary>
        private static Polyline CreatePolylineGeometry(List<Vector2D> points, double clipDistance, SpatialReference sref) {
            // Reads points[0] unguarded, so the list must not be empty; the caller ensures at
            // least two points.
            PolylineBuilder pb = new PolylineBuilder(sref);
            List<MapPoint> currentPolyLine = new List<MapPoint>();
            currentPolyLine.Add(MapPointBuilderEx.CreateMapPoint(points[0].x, points[0].y, sref));
            // partsList starts as the same list as currentPolyLine and is replaced by a new list
            // at each break.
            var partsList = currentPolyLine;

            for (int i = 1; i < points.Count; i++) {
                double dx = points[i].x - points[i - 1].x;
                // Breaks only on gaps strictly greater than clipDistance; a run holding a single
                // point before a break is discarded rather than added as a part.
                if (dx > clipDistance) {
                    if (partsList.Count > 1) pb.AddPart(partsList);
                    partsList = new List<MapPoint>();
                }
                partsList.Add(MapPointBuilderEx.CreateMapPoint(points[i].x, points[i].y, sref));
            }

            if (partsList.Count > 1) pb.AddPart(partsList);
            return pb.ToGeometry();
        }
    }
}
