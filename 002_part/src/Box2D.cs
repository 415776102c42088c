/*
 * Axis-aligned rectangle whose constructor derives center and half-extents (radius) once from min
 * and max, so later edits to those fields leave them stale. It answers point containment, segment
 * crossing and distances to a point or segment, which tree searches use to skip whole regions.
 */
using System;

public class Box2D
{
    public Vector2D min;
    public Vector2D max;
    public Vector2D center;
    public Vector2D radius;
    public Box2D(Vector2D min, Vector2D max)
    {
        this.min = min;
        this.max = max;
        this.center = new Vector2D((max.x + min.x) / 2, (max.y + min.y) / 2);
        this.radius = new Vector2D((max.x - min.x) / 2, (max.y - min.y) / 2);
    }
    public bool pointInside2D(Vector2D point)
    {
        // Strict comparisons, so a point lying exactly on an edge counts as outside.
        return point.x > min.x && point.x < max.x&&
            point.y > min.y && point.y < max.y;
    }
    public bool lineIntersect(LineSegment2D line)
    {
        //fast test first
        if (line.start.x < min.x && line.stop.x < min.x) return false;
        // Both endpoints beyond the same side means the segment cannot reach the box, so no edge
        // tests are needed.
        if (line.start.x > max.x && line.stop.x > max.x) return false;
        if (line.start.y < min.y && line.stop.y < min.y) return false;
        if (line.start.y > max.y && line.stop.y > max.y) return false;

        // An endpoint strictly inside means overlap even when no edge is crossed, e.g. a segment
        // lying wholly within the box.
        if (pointInside2D(line.start)) return true;
        if (pointInside2D(line.stop)) return true;

        if (line.intersect(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(min.x, max.y)))) return true;
        if (line.intersect(new LineSegment2D(new Vector2D(max.x, min.y), new Vector2D(max.x, max.y)))) return true;
        if (line.intersect(new LineSegment2D(new Vector2D(min.x, max.y), new Vector2D(max.x, max.y)))) return true;
        if (line.intersect(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(max.x, min.y)))) return true;
        return false;
    }
    public double distanceToLineSegment(LineSegment2D line)
    {

        //Technically no special case is necessary because it returns zero anyway.
        if (lineIntersect(line)) return 0;

        return Math.Min(
            Math.Min(
                Math.Min(line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(min.x, max.y))).distance,
                line.nearestPointFromLine(new LineSegment2D(new Vector2D(max.x, min.y), new Vector2D(max.x, max.y))).distance),
                line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(max.x, min.y))).distance),
                line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, max.y), new Vector2D(max.x, max.y))).distance);
    }
    public double distanceToPoint(Vector2D point)
    {
        if (pointInside2D(point))
        {
            return 0;
        }

        // Per-axis gap outside the box, zero when the point is within that axis span; e.g. min
        // (0,0), max (4,2) and point (7,1) give dx 3, dy 0 and distance 3.
        double dx = Math.Max(Math.Abs(point.x - center.x) - radius.x, 0);
        double dy = Math.Max(Math.Abs(point.y - center.y) - radius.y, 0);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
