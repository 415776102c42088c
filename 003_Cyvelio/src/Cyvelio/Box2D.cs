/*
 * Axis-aligned rectangle used for 2D containment, segment-intersection and distance queries. The
 * constructor derives center and half-extent from the two corners, and the distance methods call
 * the containment and intersection tests first to return 0 early.
 */
namespace Cyvelio
{
    using System;
    public class Box2D
    {
        public Vector2D min;
        public Vector2D max;
        /// <summary>
        /// center and radius are set only in the constructor, so they do not follow later changes
        /// to min or max.
        /// </summary>
        public Vector2D center;
        public Vector2D radius;

        public Box2D(Vector2D min, Vector2D max)
        {
            this.min = min;
            this.max = max;
            this.center = new Vector2D((max.x + min.x) / 2, (max.y + min.y) / 2);
            this.radius = new Vector2D((max.x - min.x) / 2, (max.y - min.y) / 2);
        }

        /// <summary>
        /// Strict comparisons: a point lying exactly on an edge counts as outside.
        /// </summary>
        public bool pointInside2D(Vector2D point)
        {
            return (point.x > min.x && point.x < max.x &&
                    point.y > min.y && point.y < max.y);
        }

        /// <summary>
        /// Cheap rejection first: if both endpoints lie beyond the same side, no crossing is
        /// possible. After that, an endpoint strictly inside gives true, and otherwise the segment
        /// is tested against the left, right, top and bottom edges in turn.
        /// </summary>
        public bool lineIntersect(LineSegment2D line)
        {
            if (line.start.x < min.x && line.stop.x < min.x)
                return false;
            if (line.start.x > max.x && line.stop.x > max.x)
                return false;
            if (line.start.y < min.y && line.stop.y < min.y)
                return false;
            if (line.start.y > max.y && line.stop.y > max.y)
                return false;
            if (pointInside2D(line.start))
                return true;
            if (pointInside2D(line.stop))
                return true;
            if (line.intersect(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(min.x, max.y))))
                return true;
            if (line.intersect(new LineSegment2D(new Vector2D(max.x, min.y), new Vector2D(max.x, max.y))))
                return true;
            if (line.intersect(new LineSegment2D(new Vector2D(min.x, max.y), new Vector2D(max.x, max.y))))
                return true;
            if (line.intersect(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(max.x, min.y))))
                return true;
            return false;
        }

        /// <summary>
        /// Returns 0 on any intersection; otherwise returns the smallest Item2 that
        /// nearestPointFromLine gives for the four edges.
        /// </summary>
        public double distanceToLineSegment(LineSegment2D line)
        {

            if (lineIntersect(line))
                return 0;

            return Math.Min(Math.Min(Math.Min(line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(min.x, max.y))).Item2,
                                    line.nearestPointFromLine(new LineSegment2D(new Vector2D(max.x, min.y), new Vector2D(max.x, max.y))).Item2),
                                        line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(max.x, min.y))).Item2),
                                            line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, max.y), new Vector2D(max.x, max.y))).Item2);
        }

        public double distanceToPoint(Vector2D point)
        {
            if (pointInside2D(point))
                return 0;

            // Per-axis gap outside the box, clamped at 0. With min (0,0), max (4,2) and point
            // (7,5): tempX = 5-2 = 3 and tempY = 4-1 = 3, giving sqrt(18), about 4.24.
            double tempX = Math.Max(Math.Abs(point.x - this.center.x) - this.radius.x, 0);
            double tempY = Math.Max(Math.Abs(point.y - this.center.y) - this.radius.y, 0);
            return Math.Sqrt(tempX * tempX + tempY * tempY);
        }
    }

}
