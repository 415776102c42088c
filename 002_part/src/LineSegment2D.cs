/// <summary>
/// Finite 2D segment from start to stop.
/// </summary>
public class LineSegment2D
{
    public Vector2D start;
    public Vector2D stop;
    public LineSegment2D(Vector2D start, Vector2D stop)
    {
        this.start = start;
        this.stop = stop;
    }

    /// <summary>
    /// Midpoint along one axis: 0 for x, 1 for y.
    /// </summary>
    public double center(int dim)
    {
        return (start[dim] + stop[dim]) * 0.5;
    }
    public double length()
    {
        return start.distanceTo(stop);
    }
    /// <summary>
    /// Solves both segment parameters; with clamp, either one outside 0..1 gives null. Parallel or
    /// collinear segments always give null.
    /// </summary>
    public Vector2D? intersection(LineSegment2D other, bool clamp = true)
    {
        Vector2D otherStartStop = other.stop - other.start;
        Vector2D startStop = stop - start;

        double det = otherStartStop.x * startStop.y - otherStartStop.y * startStop.x;

        //Check if collinear or not intersect
        if (det == 0) return null;

        Vector2D startOtherStart = start - other.start;



        double t1 = (startOtherStart.x * startStop.y - startOtherStart.y * startStop.x) / det;
        if (clamp)
        {
            if (t1 < 0 || t1>1)
            {
                return null;
            }
        }

        double t0 = (startOtherStart.x * otherStartStop.y - startOtherStart.y * otherStartStop.x) / det;
        if (clamp)
        {
            if (t0 < 0 || t0 > 1)
            {
                return null;
            }
        }
        // The point lies on the other segment at parameter t1.
        return other.start + otherStartStop * t1;
    }
    /// <summary>
    /// Intersects with a 3D segment in plan view only; the returned z is interpolated along the
    /// other segment at the crossing.
    /// </summary>
    public Vector3D? intersection(LineSegment3D other, bool clamp = true)
    {
        //only the forst 2 elements in x and y are used
        Vector3D otherStartStop = other.stop - other.start;
        Vector2D startStop = stop - start;

        //the determinant use only the 2D components of the vector
        double det = otherStartStop.x * startStop.y - otherStartStop.y * startStop.x;

        //Check if collinear or not intersect
        if (det == 0) return null;
        //only start from this using xy from other

        Vector2D startOtherStart = start - other.start.XY();


        //Lambda
        //cumpute over both axis to include z axis in the result
        double t1 = (startOtherStart.x * startStop.y - startOtherStart.y * startStop.x) / det;
        if (clamp)
        {
            if (t1 < 0 || t1 > 1)
            {
                return null;
            }
        }
        //Gamma
        //cumpute over both axis to include z axis in the result
        double t0 = (startOtherStart.x * otherStartStop.y - startOtherStart.y * otherStartStop.x) / det;
        if (clamp)
        {
            if (t0 < 0 || t0 > 1)
            {
                return null;
            }
        }
        return other.start + otherStartStop * t1;
    }

    public bool intersect(LineSegment2D other)
    {
        if (intersection(other, true) == null) return false;
        return true;
    }

    //ie  A*B/B*B * B
    public (Vector2D point, double distance) nearestPoint(Vector2D point)
    {
        Vector2D startStop = stop - start;
        Vector2D startToPoint = point - start;
        double pointOnLine = startStop.x * startToPoint.x + startStop.y * startToPoint.y;
        double lengthSquared = startStop.x * startStop.x + startStop.y * startStop.y;
        double t = lengthSquared == 0 ? 0 : pointOnLine / lengthSquared;

        Vector2D nearestPoint;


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

        double distance = nearestPoint.distanceTo(point);
        return (
            point: nearestPoint,
            distance: distance);
    }
    public double distanceToPoint(Vector2D point)
    {
        return nearestPoint(point).distance;
    }
    /// <summary>
    /// Closest pair of two segments that do not cross is always at an endpoint of one, so four
    /// endpoint-to-segment checks cover it.
    /// </summary>
    public (Vector2D point, double distance) nearestPointFromLine(LineSegment2D other)
    {
        //Might aswell check for intersections first
        Vector2D? intersect = intersection(other);

        if (intersect.HasValue)
        {
            return (
                point: (Vector2D)intersect,
                distance: 0);
        }




        double nearestOtherToStopDistance = other.distanceToPoint(start);
        Vector2D nearest = start;

        double other_distance_stop = other.distanceToPoint(stop);
        if (other_distance_stop < nearestOtherToStopDistance)
        {
            nearestOtherToStopDistance = other_distance_stop;
            nearest = stop;
        }

        (Vector2D point, double distance) nearest_point_result;
        nearest_point_result = nearestPoint(other.start);
        if (nearest_point_result.distance < nearestOtherToStopDistance)
        {
            nearestOtherToStopDistance = nearest_point_result.distance;
            nearest = nearest_point_result.point;
        }

        nearest_point_result = nearestPoint(other.stop);
        if (nearest_point_result.distance < nearestOtherToStopDistance)
        {
            nearestOtherToStopDistance = nearest_point_result.distance;
            nearest = nearest_point_result.point;
        }
        return (point: nearest, distance: nearestOtherToStopDistance);
    }
}
