/*
 * Maps between map coordinates and a profile along a polyline, in which X is the distance along
 * the line and the other axis is height. CreateProjectLineGeometry turns each non-empty straight
 * segment into a 3D segment whose z holds the cumulative distance. It keys these segments by their
 * end distance for binary search and also feeds them to a search tree for nearest-point queries.
 * WorldCoordinateProjectToLine uses the tree to go from map to profile.
 * ProjectedPointToWorldCoordinate and ProjectPolylineToWorldCoordinates use the sorted keys to go
 * back.
 */
using ArcGIS.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// Instances come only from CreateProjectLineGeometry, because the constructor is private.
    /// </summary>
    public class ProjectLineGeometry
    {
        PolyLineSearchTree searchTree;

        /// <summary>
        /// Path segments keyed by the distance at their end point. Keys strictly increase along the
        /// path.
        /// </summary>
        SortedList<double, LineSegment3D> pathSegments;
        List<double> sortedKeys;
        private ProjectLineGeometry(PolyLineSearchTree searchTree, SortedList<double, LineSegment3D> pathSegments)
        {
            this.searchTree = searchTree;
            this.pathSegments = pathSegments;
            this.sortedKeys = this.pathSegments.Keys.ToList();
        }

        /// <summary>
        /// Returns null when the tree finds no point within maxDistance of (x, y). Otherwise it
        /// returns the nearest point's z, which on these segments is the distance along the path,
        /// then the input z unchanged, then the distance reported by the tree.
        /// </summary>
        public (double lineX, double pathDist, double distToLine)? WorldCoordinateProjectToLine(double x, double y, double z, double maxDistance)
        {
            var nearestPointnAlongLine = searchTree.getNearestPoint(new Vector2D(x, y), maxDistance);

            if (nearestPointnAlongLine == null)
            {
                return null;
            }

            (Vector3D point_on_line, double absolute_distance) = nearestPointnAlongLine.GetValueOrDefault();
            
            // return the value we projected onto
            return (point_on_line.z, z, absolute_distance);
        }

        /// <summary>
        /// Converts a profile polyline, with X as distance along the path and Y as height, into a
        /// 3D map polyline whose Z is that height. Each input part starts a new output part.
        /// Returns null if no segment was added.
        /// </summary>
        public Polyline? ProjectPolylineToWorldCoordinates(Polyline inputLine)
        {
            PolylineBuilderEx polylineBuilder = new PolylineBuilderEx(inputLine.SpatialReference);
            // We'll let the builer add correct m vaues
            polylineBuilder.HasZ = true;

            foreach(var part in inputLine.Parts)
            {
                bool isFirstSegment = true;

                foreach (var segment in part)
                {
                    if (segment is LineSegment)
                    {
                        LineSegment line = (LineSegment)segment;

                        double startAlong = line.StartCoordinate.X;
                        double endAlong = line.EndCoordinate.X;
                        // Path vertices strictly between the two ends, in the direction of the
                        // segment, so the map line follows every bend of the path.
                        List<double> stops = sortedKeys.Where(k => k > Math.Min(startAlong, endAlong) && k < Math.Max(startAlong, endAlong)).ToList();
                        // Example: path keys 10, 25 and 40 with a segment from X=5 to X=30 give
                        // stops 10, 25, then 30. From X=30 to X=5 the stops run 25, 10, then 5.
                        if (endAlong < startAlong)
                        {
                            stops.Reverse();
                        }
                        stops.Add(endAlong);

                        double fromAlong = startAlong;
                        double fromHeight = line.StartCoordinate.Y;
                        for (int i = 0; i < stops.Count; i++)
                        {
                            double toAlong = stops[i];
                            // Height at an inner stop is interpolated along the segment. For
                            // example, going from (5, 100) to (30, 150), stop 10 gets 100 +
                            // 5/25*50 = 110. The last stop takes the end Y exactly, which also
                            // avoids a division when both ends share X.
                            double toHeight = i == stops.Count - 1 ? line.EndCoordinate.Y : line.StartCoordinate.Y + (toAlong - startAlong) / (endAlong - startAlong) * (line.EndCoordinate.Y - line.StartCoordinate.Y);

                            (var startX, var startY, var startZ) = ProjectedPointToWorldCoordinate(fromAlong, fromHeight);
                            (var endX, var endY, var endZ) = ProjectedPointToWorldCoordinate(toAlong, toHeight);

                            // Skips pieces whose ends land on the same map point, such as two
                            // distances that are both past the path's end and have equal height.
                            if (!((startX, startY, startZ)).Equals((endX, endY, endZ)))
                            {
                                // The flag starts a new output part only for the first piece kept
                                // from each input part.
                                polylineBuilder.AddSegment(LineBuilderEx.CreateLineSegment(MapPointBuilderEx.CreateMapPoint(startX, startY, startZ), MapPointBuilderEx.CreateMapPoint(endX, endY, endZ)), isFirstSegment);
                                isFirstSegment = false;
                            }

                            fromAlong = toAlong;
                            fromHeight = toHeight;
                        }
                    }
                    else
                    {
                        throw new NotSupportedException("Only LineSegments are supported.");
                    }
                }
            }

            if (polylineBuilder.IsEmpty)
            {
                return null;
            }

            if(polylineBuilder.PartCount < 1)
            {
                return null;
            }

            return polylineBuilder.ToGeometry();
        }

        /// <summary>
        /// Returns the map x and y at a distance along the path, passing z through. An exact key
        /// gives that segment's end point. Distances below 0 clamp to the path start, and distances
        /// past the last key clamp to the path end. Otherwise the segment whose end distance is the
        /// smallest key above along contains it, and x and y are interpolated. Example: a segment
        /// from (0, 0) at distance 0 to (30, 40) at distance 50 gives (12, 16) for along 20.
        /// </summary>
        public (double, double, double) ProjectedPointToWorldCoordinate(double along, double z)
        {
            int index = sortedKeys.BinarySearch(along);

            if(index >= 0)
            {
                var segment = pathSegments[sortedKeys[index]];
                return (segment.stop.x, segment.stop.y, z);
            }
            else
            {
                index = ~index;
                if (index == 0)
                {
                    if(along < 0)
                    {
                        var segment = pathSegments[sortedKeys[0]];
                        return (segment.start.x, segment.start.y, z);
                    }
                }
                else if (index == sortedKeys.Count)
                {
                    var segment = pathSegments[sortedKeys[sortedKeys.Count - 1]];
                    return (segment.stop.x, segment.stop.y, z);
                }

                var lower_key = sortedKeys[index];

                var higher_segment = pathSegments[lower_key];

                // Found a segment that is higher up than the current point
                // Do a linear interpolation to find the correct x and y coordinates
                double fraction = (along - higher_segment.start.z) / (higher_segment.stop.z - higher_segment.start.z);

                double interpolatedX = higher_segment.start.x + fraction * (higher_segment.stop.x - higher_segment.start.x);
                double interpolatedY = higher_segment.start.y + fraction * (higher_segment.stop.y - higher_segment.start.y);

                return (interpolatedX, interpolatedY, z);
            }
        }

        /// <summary>
        /// Distances accumulate in segment order, so the first kept segment starts at 0.
        /// </summary>
        public static ProjectLineGeometry CreateProjectLineGeometry(Polyline inputLine)
        {
            IEnumerable<LineSegment3D> segments = GeometryToLineSegmentsAlongInZ(inputLine);
            SortedList<double, LineSegment3D> pathSegments = new SortedList<double, LineSegment3D>();

            foreach(var sg in segments)
            {
                // SortedList.Add throws on a duplicate key. Dropping zero-length segments keeps
                // each end distance above the previous one.
                pathSegments.Add(sg.stop.z, sg);
            }

            PolyLineSearchTree searchTree = new PolyLineSearchTree(segments.ToArray(), inputLine.SpatialReference);

            return new ProjectLineGeometry(searchTree, pathSegments);
        }

        /// <summary>
        /// Reads every segment of a polyline or polygon; other geometry types give an empty list.
        /// Curved and zero-length segments are skipped and add no distance.
        /// </summary>
        static private IEnumerable<LineSegment3D> GeometryToLineSegmentsAlongInZ(Geometry geo)
        {
            List<LineSegment3D> segments = new List<LineSegment3D>();
            ICollection<Segment> segmentsLines = new List<Segment>();

            // Just get all the line segments from the geometry
            if ((geo as Polyline)?.GeometryType == GeometryType.Polyline)
            {
                (geo as Polyline)?.GetAllSegments(ref segmentsLines);
            }
            else if ((geo as Polygon)?.GeometryType == GeometryType.Polygon)
            {
                (geo as Polygon)?.GetAllSegments(ref segmentsLines);
            }

            double distanceAlongCurve = 0;
            foreach (Segment segmentL in segmentsLines)
            {
                LineSegment segment = segmentL as LineSegment;

                if(segment == null)
                {
                    continue;
                }

                if (segment.Length == 0)
                {
                    continue;
                }

                // Example: lengths 3 and 4 give z ranges from 0 to 3 and from 3 to 7.
                double zvalueStop = distanceAlongCurve + segment.Length;

                // We use the length along the path as the z value to project against
                segments.Add(new LineSegment3D(new Vector3D(segment.StartCoordinate.X, segment.StartCoordinate.Y, distanceAlongCurve),
                                               new Vector3D(segment.EndCoordinate.X, segment.EndCoordinate.Y, zvalueStop)));

                distanceAlongCurve = zvalueStop;
            }

            return segments;
        }
    }

}
