/*
 * Creates interpretation features that are tied to seismic line features through the line's Droid
 * value. In the point path, each point is projected onto every seismic line within range. The
 * along-line positions are then sorted, split where gaps are large, mapped back to world
 * coordinates and stored as one feature per line. In the raster path, the raster value at each
 * seismic line vertex becomes its z, and stretches with no raster value split the output into
 * parts. The points-feature-class and raster entry points only load their inputs and hand off to
 * these routines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;




namespace Cyvelio
{
    public class SeismicInterpretationUtils
    {
        /// <summary>
        /// Per-line accumulator holding the line's projection helper, its Droid and Name values,
        /// and the projected 2D positions of the input points that landed on it.
        /// </summary>
        private class InterpretationInternal
        {
            public ProjectLineGeometry seismicProjectionLine;
            public string seismicId;
            public string name;

            public List<Vector2D> interpretationPoints;
        }

        /// <summary>
        /// Both connections stay open for the whole method: seismic features are read first and
        /// interpretation rows are written last. A point within range of several lines is added to
        /// each of them.
        /// </summary>
        public static void createSeismicInterpretationFromPoints(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, IEnumerable<MapPoint> inputPoints, double maxProjectionDistance)
        {
            using (TableConnectionBase con_geophysicsLine1 = ProInputItemLoader.instance.getFeatureClassConnection(SeismicFeatureClass))
            using (TableConnectionBase con_seismicInterpretationFC = ProInputItemLoader.instance.getFeatureClassConnection(SeismicInterpretationFeatureClass))
            {
                var geophysicsLineFC1 = con_geophysicsLine1.featureClass;
                var sref = geophysicsLineFC1.GetDefinition().GetSpatialReference();
                // With recycling, the same row object may be reused on each step. The loop
                // therefore turns each row into strings and a projection line right away rather
                // than keeping the features.
                var fs = FeatureClassUtils.FeatureClassQueryFeatures(geophysicsLineFC1, "1=1", new List<string> { "Droid", "Name" }, recycling: true);

                List<InterpretationInternal> interpretationListInternal = new List<InterpretationInternal>();
                foreach (var fcFeature in fs)
                {
                    var fGeom = fcFeature.GetShape();
                    string seismicId = fcFeature["Droid"].ToString();
                    string name = fcFeature["Name"].ToString();
                    var seismicLine = ProjectLineGeometry.CreateProjectLineGeometry(fGeom as Polyline);
                    var interpretationPoints = new List<Vector2D>();
                    interpretationListInternal.Add(new InterpretationInternal()
                    {
                        seismicProjectionLine = seismicLine,
                        seismicId = seismicId,
                        name = name,
                        interpretationPoints = interpretationPoints
                    });
                }

                // Iterating all points and projecting them onthe the seismic lines.
                foreach (var point in inputPoints)
                {
                    foreach (var l in interpretationListInternal)
                    {
                        // The first two items of the result become the along-line point, and the
                        // third is compared against maxProjectionDistance. A null result means the
                        // point could not be placed on this line.
                        var p = l.seismicProjectionLine.WorldCoordinateProjectToLine(point.X, point.Y, point.Z, maxProjectionDistance);
                        if (p.HasValue)
                        {
                            var tuple3 = p.Value;
                            if (!(tuple3.Item3 > maxProjectionDistance))
                            {
                                l.interpretationPoints.Add(new Vector2D(tuple3.Item1,tuple3.Item2));
                            }
                        }
                    }
                }

                var interpretationFC = con_seismicInterpretationFC.featureClass;

                // Creating new interpretation features based on projected positons.
                foreach (var l in interpretationListInternal)
                {
                    // One projected point cannot form a segment, so lines with zero or one hit
                    // produce no feature.
                    if (l.interpretationPoints.Count > 1)
                    {
                        // Sorting by x puts the hits in order along the line, which the median
                        // spacing and the gap splitting both depend on.
                        l.interpretationPoints.Sort((a,b)=> ((a.x).CompareTo(b.x)));
                        // Gaps longer than 1.75 times the median spacing split the line. Example:
                        // x positions 0, 1, 3, 6 give spacings 1, 2, 3, a median of 2 and a clip
                        // distance of 3.5.
                        var clipDistance = CalculateMedianDistance(l.interpretationPoints) * 1.75;
                        var outputLine = CreatePolylineGeometry(l.interpretationPoints, clipDistance, sref);
                        // A null back-projection skips the line without writing a row.
                        var outputLineWorld= l.seismicProjectionLine.ProjectPolylineToWorldCoordinates(outputLine);
                        if (outputLineWorld != null)
                        {
                            var interpretationFeatureRowBuffer = interpretationFC.CreateRowBuffer();
                            int ind = interpretationFeatureRowBuffer.FindField("SeismicId");
                            interpretationFeatureRowBuffer[ind] = l.seismicId;
                            ind = interpretationFeatureRowBuffer.FindField("InterpretationType");
                            interpretationFeatureRowBuffer[ind] = "SingleFeature";
                            ind = interpretationFeatureRowBuffer.FindField("Name");
                            interpretationFeatureRowBuffer[ind] = l.name;

                            var interpretationRow = interpretationFC.CreateRow(interpretationFeatureRowBuffer);
                            interpretationRow.SetShape(outputLineWorld);
                            interpretationRow.Store();
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Median of the spacings between consecutive x values, which are non-negative only when
        /// the list is sorted by x. Even counts average the two middle spacings: spacings 1, 2, 4,
        /// 8 give (2 + 4) / 2 = 3.
        /// </summary>
        private static double CalculateMedianDistance(List<Vector2D> points)
        {
            List<double> distances = new List<double>();

            for (int i = 1; i < points.Count; i++)
            {
                double distance = points[i].x - points[i - 1].x;
                distances.Add(distance);
            }

            distances.Sort();

            int count = distances.Count;
            if (count == 0)
            {
                return 0; // No distances between points
            }
            else if (count % 2 == 0)
            {
                int mid1 = count / 2 - 1;
                int mid2 = count / 2;
                return (distances[mid1] + distances[mid2]) / 2.0;
            }
            else
            {
                int mid = count / 2;
                return distances[mid];
            }
        }


        /// <summary>
        /// Starts a new part whenever consecutive x values are more than clipDistance apart, and
        /// drops parts left with a single point. Example with clip distance 3.5: x values 0, 1, 2,
        /// 10, 11 give parts [0, 1, 2] and [10, 11]. points[0] is read unconditionally, so the list
        /// must not be empty.
        /// </summary>
        private static Polyline CreatePolylineGeometry(List<Vector2D> points, double clipDistance, SpatialReference sref)
        {
            var builder = new PolylineBuilder(sref);
            // this is kind of a hack. x is assumed to be distance along line!
            List<MapPoint> goodPoints = new List<MapPoint>();
            goodPoints.Add(MapPointBuilderEx.CreateMapPoint(points[0].x,points[0].y, sref));            
            var currentList = goodPoints;
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].x - points[i-1].x > clipDistance)
                {
                    if(currentList.Count > 1)
                    {
                        builder.AddPart(currentList);
                    }
                    currentList = new List<MapPoint>();
                }
                currentList.Add(MapPointBuilderEx.CreateMapPoint(points[i].x, points[i].y, sref));
            }

            // The last run is added under the same two-point rule.
            if (currentList.Count > 1)
            {
                builder.AddPart(currentList);
            }
            return builder.ToGeometry();
        }

        /// <summary>
        /// Reads every point feature (filter "1=1"), converts the features to MapPoints and runs
        /// the point-based projection with the same distance limit.
        /// </summary>
        public static void createSeismicInterpolationFromPointsFeatureClass(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, ProInputItem pointsInputItem, double maxProjectionDistance)
        {
            using (TableConnectionBase con_pointsFC = ProInputItemLoader.instance.getFeatureClassConnection(pointsInputItem))
            using (TableConnectionBase con_seismicFC = ProInputItemLoader.instance.getFeatureClassConnection(SeismicFeatureClass))
            {
                var seismicFC = con_seismicFC.featureClass;
                
                var pointsFC = con_pointsFC.featureClass;
                var fs = FeatureClassUtils.FeatureClassQueryFeatures(pointsFC, "1=1");
                var points = FeatureClassUtils.GetPointsFromFeatures(fs);

                createSeismicInterpretationFromPoints(SeismicInterpretationFeatureClass, SeismicFeatureClass, points, maxProjectionDistance);
            }
        }

        /// <summary>
        /// The raster is given the interpretation feature class's spatial reference before it is
        /// wrapped and sampled.
        /// </summary>
        public static void createSeismicInterpolationFromRaster(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, ProInputItem rasterItem)
        {
            using (TableConnectionBase con_seismicInterpretationFC = ProInputItemLoader.instance.getFeatureClassConnection(SeismicInterpretationFeatureClass))
            {
                var sref = FeatureClassUtils.getFeatureClassSpatialReference(con_seismicInterpretationFC.featureClass);

                using (RasterConnectionBase con_Raster = ProInputItemLoader.instance.getRasterConnection(rasterItem))
                {
                    var raster = con_Raster.getRaster();
                    raster.SetSpatialReference(sref);
                    var rasterbuffer = new RasterDatasetRasterBuffer(raster);
                    createSeismicInterpretationFromRasterBuffer(SeismicInterpretationFeatureClass, SeismicFeatureClass, rasterbuffer);
                }
            }
        }

        /// <summary>
        /// Writes one interpretation feature per seismic line feature, even when no vertex hits the
        /// raster. A missing Droid field or a null Droid value throws, while a missing Name field
        /// leaves the name empty.
        /// </summary>
        private static void createSeismicInterpretationFromRasterBuffer(ProInputItem SeismicInterpretationFeatureClass, ProInputItem SeismicFeatureClass, RasterDatasetRasterBuffer rasterbuffer)
        {
            using (TableConnectionBase con_seismicFC = ProInputItemLoader.instance.getFeatureClassConnection(SeismicFeatureClass))
            using (TableConnectionBase con_seismicInterpretationFC = ProInputItemLoader.instance.getFeatureClassConnection(SeismicInterpretationFeatureClass))
            {
                var seismicFC = con_seismicFC.featureClass;
                var sref = seismicFC.GetDefinition().GetSpatialReference();
                var seismicInterpretationFC = con_seismicInterpretationFC.featureClass;

                var seismicLines = seismicFC;               
                var fs = FeatureClassUtils.FeatureClassQueryFeatures(seismicLines, "1=1", new List<string> { "Droid", "Name" }, recycling: true);
                foreach (var f in fs)
                {
                    PolylineBuilder outputLineBuilder = new PolylineBuilder(sref);
                    outputLineBuilder.HasZ = true;

                    var polyline = f.GetShape() as Polyline;

                    if (f.FindField("Droid") == -1 || f["Droid"] == null) throw new Exception("Seismic feature class must have a field named 'Droid' with a unique identifier for each feature.");
                    string droid = (f["Droid"]).ToString();
                    string name = "";
                    if (f.FindField("Name") != -1)
                    {
                        name = f["Name"].ToString();
                    }

                    // Each part contributes its start point and then the end of every segment. A
                    // vertex with no raster value closes the current run. For vertices A, B, C, D
                    // with only C outside the raster, the parts are [A, B] and [D]. Unlike the
                    // point path, one-vertex runs are kept.
                    foreach (var part in polyline.Parts)
                    {
                        if (part.Count == 0) continue;
                        List<Coordinate3D> coordinateList = new();

                        {
                            // seed point
                            Coordinate2D tp = part.First().StartCoordinate;
                            var tz = rasterbuffer.getValueAtCoordinate(tp.X, tp.Y);
                            if (tz.HasValue)
                            {
                                coordinateList.Add(new Coordinate3D(tp.X, tp.Y, tz.Value));
                            }
                        }
                        foreach (var segment in part)
                        {
                            Coordinate2D t = segment.EndCoordinate;

                            var zValue = rasterbuffer.getValueAtCoordinate(t.X, t.Y);
                            if (zValue.HasValue)
                            {
                                coordinateList.Add(new Coordinate3D(t.X, t.Y, zValue.Value));
                            }
                            else
                            {
                                // Consecutive misses add nothing, since an empty run is never
                                // added as a part.
                                if (coordinateList.Count > 0)
                                {
                                    outputLineBuilder.AddPart(coordinateList);
                                    coordinateList = new();
                                }
                            }
                        }

                        if (coordinateList.Count > 0)
                        {
                            outputLineBuilder.AddPart(coordinateList);
                        }
                    }

                    var newFeatureRowBuffer = seismicInterpretationFC.CreateRowBuffer();
                    int ind = newFeatureRowBuffer.FindField("SeismicId");
                    newFeatureRowBuffer[ind] = droid;
                    ind = newFeatureRowBuffer.FindField("InterpretationType");
                    newFeatureRowBuffer[ind] = "SingleFeature";
                    ind = newFeatureRowBuffer.FindField("Name");
                    newFeatureRowBuffer[ind] = name;

                    var newFeature = seismicInterpretationFC.CreateRow(newFeatureRowBuffer);

                    newFeature.SetShape(outputLineBuilder.ToGeometry());

                    newFeature.Store();
                }
            }
        }
    }
}
