/// <summary>
/// Segment with heights whose queries run in plan view. Projections and distances use only x and y,
/// while the returned points carry a z interpolated along the segment. nearestPointFromLine2D
/// checks for a crossing first and otherwise compares the four endpoint cases, as the 2D segment
/// does.
/// </summary>
public class LineSegment3D
{
    public Vector3D start;
    public Vector3D stop;
    public LineSegment3D(Vector3D start, Vector3D stop)
    {
        this.start = start;
        this.stop = stop;
    }

    public double center(int dim)
    {
        return (this.start[dim] + this.stop[dim]) / 2.0;
    }

    public double length()
    {
        return start.distanceTo(stop);
    }

    public LineSegment2D XY()
    {
        return new LineSegment2D(this.start.XY(), this.stop.XY());
    }

    //Return nearest position on Linesegment and distance to point
    public (Vector3D, double) nearestPoint2D(Vector2D point)
    {
        Vector3D linesegVec = this.stop - this.start;
        Vector2D pointVec = point - this.start.XY();

        double res = linesegVec.x * pointVec.x + linesegVec.y * pointVec.y;
        double len = linesegVec.x * linesegVec.x + linesegVec.y * linesegVec.y;
        // Example: start (0,0,10), stop (10,0,20) and point (4,3) give fac 0.4, result (4,0,14)
        // and distance 3; z affects neither fac nor the distance.
        double fac = len == 0 ? 0 : res / len;

        Vector3D res_point;
        if (fac >= 1)
        {
            res_point = this.stop;
        }
        else if (fac <= 0)
        {
            res_point = this.start;
        }
        else
        {
            res_point = this.start + linesegVec * fac;
        }

        return (res_point, res_point.XY().distanceTo(point));
    }

    public (Vector3D, double) nearestPointFromLine2D(LineSegment2D other)
    {
        // The 2D segment's 3D overload returns the crossing as a point on this segment, with its
        // z, at distance 0.
        Vector3D? intersection = other.intersection(this, true);
        if (intersection != null)
        {
            return (intersection.Value, 0);
        }

        double minDistance = other.distanceToPoint(this.start.XY());
        Vector3D nearestThisLineSegPoint = this.start;

        double dist1 = other.distanceToPoint(this.stop.XY());
        if (dist1 < minDistance)
        {
            minDistance = dist1;
            nearestThisLineSegPoint = this.stop;
        }

        (Vector3D, double) nearest_point = this.nearestPoint2D(other.start);

        if (nearest_point.Item2 < minDistance)
        {
            minDistance = nearest_point.Item2;
            nearestThisLineSegPoint = nearest_point.Item1;
        }

        nearest_point = this.nearestPoint2D(other.stop);

        if (nearest_point.Item2 < minDistance)
        {
            minDistance = nearest_point.Item2;
            nearestThisLineSegPoint = nearest_point.Item1;
        }
        return (nearestThisLineSegPoint, minDistance);
    }
}
