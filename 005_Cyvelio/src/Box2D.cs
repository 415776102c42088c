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
        // Radius is the half extent on each axis; distanceToPoint relies on it.
        center = new Vector2D((min.x +  max.x) / 2, (min.y + max.y) / 2);
        radius = new Vector2D((max.x -  min.x) /  2, (max.y - min.y) / 2);
    }
   
    public Boolean pointInside2D(Vector2D point)
    {
        // Strict comparisons, so a point lying exactly on an edge counts as outside.
        return (point.x > min.x && point.x < max.x && point.y > min.y && point.y < max.y);
    }

    public Boolean lineIntersect(LineSegment2D line)
    {
        // Check if both end points are to the left or right of box
        if (line.start.x < min.x && line.stop.x < min.x) {
            return false;
        }
        if (line.start.x > max.x && line.stop.x > max.x) {
            return false;
        }
        // Check if both end points are above or below box
        if (line.start.y < min.y && line.stop.y < min.y) {
            return false;
        }
        if (line.start.y > max.y && line.stop.y > max.y) {
            return false;
        }
        
        // Check if a end point is inside box
        if (pointInside2D(line.start)) {
            return true;
        }
        if (pointInside2D(line.stop)) {
            return true;
        }

        // Check intersection with box lines
        if (line.intersect(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(min.x, max.y)))) {
            return true;
        }
        if (line.intersect(new LineSegment2D(new Vector2D(max.x, min.y), new Vector2D(max.x, max.y)))) {
            return true;
        }
        if (line.intersect(new LineSegment2D(new Vector2D(min.x, max.y), new Vector2D(max.x, max.y)))) {
            return true;
        }
        if (line.intersect(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(max.x, min.y)))) {
            return true;
        }

        return false;
    }

    public Double distanceToLineSegment(LineSegment2D line)
    {
        // A segment that touches the box is at distance zero; otherwise the result is the least
        // distance to any of the four edges.
        if (lineIntersect(line)) {
            return 0.0;
        }

        return Math.Min(Math.Min(Math.Min(line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(min.x, max.y))).Item2, 
                                          line.nearestPointFromLine(new LineSegment2D(new Vector2D(max.x, min.y), new Vector2D(max.x, max.y))).Item2), 
                                 line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, min.y), new Vector2D(max.x, min.y))).Item2), 
                        line.nearestPointFromLine(new LineSegment2D(new Vector2D(min.x, max.y), new Vector2D(max.x, max.y))).Item2);
    }

    /// <summary>
    /// Calculate the distance from a 2D point to the boundary of the Box2D. Returns zero if the point is inside.
    /// </summary>
    /// <param name="point">The point of interest, 2D.</param>
    /// <returns>Distance to Box2D. Zero if point is inside.</returns>
    public Double distanceToPoint(Vector2D point)
    {
        // Points on the edge fall through and still get 0 from the formula below.
        if (pointInside2D(point)) {
            return 0.0;
        }

        // Per-axis distance beyond the box, clamped at zero. Example: center x 0, radius x 2,
        // point x 5 gives dx 3.
        double dx = Math.Max(Math.Abs(point.x - center.x) - radius.x, 0);
        double dy = Math.Max(Math.Abs(point.y - center.y) - radius.y, 0);
        return Math.Sqrt(dx * dx + dy * dy);
    }

}
