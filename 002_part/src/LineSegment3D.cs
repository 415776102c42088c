/// <summary>
/// 3D segment whose nearest-point queries work in the XY plane only yet return 3D points on the
/// segment, so z is interpolated along it. PolyLineSearchTree leaves use nearestPoint2D for point
/// queries and nearestPointFromLine2D for segment queries, comparing the horizontal distances
/// returned.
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
        return (start[dim] + stop[dim]) * 0.5;
    }
    public double length()
    {
        return start.distanceTo(stop);
    }

    public LineSegment2D XY()
    {
        return new LineSegment2D(start.XY(), stop.XY());
    }
    public (Vector3D point, double distance) nearestPoint2D(Vector2D point)
    {
        Vector3D startStop = stop - start;
        Vector2D startToPoint = point - start.XY();
        double pointOnLine = startStop.x * startToPoint.x + startStop.y * startToPoint.y;
        double lengthSquared = startStop.x * startStop.x + startStop.y * startStop.y;
        // Projection factor along the XY direction; a segment with zero XY length uses t = 0 and
        // returns start.
        double t = lengthSquared == 0 ? 0 : pointOnLine / lengthSquared;

        Vector3D nearestPoint;


        // t is clamped to the segment: e.g. start (0,0,10), stop (10,0,20) and point (4,3) give t
        // 0.4, nearest (4,0,14) and distance 3.
        if (t >= 1)
        {
            //Projection from stop to start exceeds line
            nearestPoint = stop;
        }
        else if (t <= 0)
        {
            //Projection from stop to start exceeds line
            nearestPoint = start;
        }
        else
        {
            //Projection from stop to start is on the line
            nearestPoint = start + startStop * t;
        }

        // Distance ignores z, measured between the XY of the nearest point and the query point.
        double distance = nearestPoint.XY().distanceTo(point);
        return (
            point: nearestPoint,
            distance: distance);
    }
    public (Vector3D point, double distance) nearestPointFromLine2D(LineSegment2D other)
    {
        //Might aswell check for intersections first
        Vector3D? intersect = other.intersection(this);

        // A crossing comes back as the point on this segment at that XY, with z interpolated, and
        // distance 0.
        if (intersect.HasValue)
        {
            return (
                point: (Vector3D)intersect,
                distance: 0);
        }



        // With no crossing the closest pair involves an endpoint: this segment's ends against the
        // other segment, then the other's ends projected onto this one.
        double nearestOtherToStopDistance = other.distanceToPoint(start.XY());
        Vector3D nearestPoint = start;

        double other_distance_stop = other.distanceToPoint(stop.XY());
        if (other_distance_stop < nearestOtherToStopDistance)
        {
            nearestOtherToStopDistance = other_distance_stop;
            nearestPoint = stop;
        }

        (Vector3D point, double distance) nearest_point_result;
        nearest_point_result = nearestPoint2D(other.start);
        if (nearest_point_result.distance < nearestOtherToStopDistance)
        {
            nearestOtherToStopDistance = nearest_point_result.distance;
            nearestPoint = nearest_point_result.point;
        }

        nearest_point_result = nearestPoint2D(other.stop);
        if (nearest_point_result.distance < nearestOtherToStopDistance)
        {
            nearestOtherToStopDistance = nearest_point_result.distance;
            nearestPoint = nearest_point_result.point;
        }
        return (point: nearestPoint, distance: nearestOtherToStopDistance);
    }
}
