/// <summary>
/// Plan-view line segment for spatial queries. intersection solves the two segments' parametric
/// equations, and nearestPoint projects a point onto the segment, clamped to its ends.
/// nearestPointFromLine combines the two to find the closest point between two segments. The
/// overload taking a LineSegment3D works the same in x and y but returns a point whose z is
/// interpolated along the 3D segment.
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
    /// Midpoint along axis dim, with 0 for x and 1 for y; any other value throws from the Vector2D
    /// indexer.
    /// </summary>
    public double center(int dim)
    {
        return (this.start[dim] + this.stop[dim]) / 2.0;
    }

    public double length()
    {
        return start.distanceTo(stop);
    }

    public Vector2D? intersection(LineSegment2D other, bool clamp = true)
    {
        // D is the 2D cross product of the two directions, so it is also zero for collinear and
        // for zero-length segments, which then return null.
        Vector2D dv = other.stop - other.start;
        Vector2D du = this.stop - this.start;
        double D = dv.x * du.y - dv.y * du.x;  //Denominator
        if (D == 0)   //parallell lines
            return null;

        Vector2D dist = this.start - other.start;
        // uc is the parameter along other and vc the parameter along this. Example: this
        // (0,0)-(2,2) and other (0,2)-(2,0) give D 8, dist (0,-2) and uc 0.5, so the result is
        // (1,1).
        double uc = (dist.x * du.y - dist.y * du.x) / D;

        if (clamp)
        {
            if (uc < 0 || uc > 1)  //Intersection not within other segment
                return null;
        }
        double vc = (dist.x * dv.y - dist.y * dv.x) / D;
        if(clamp)
        {
            if(vc < 0 || vc > 1)  //Intersection not within this segment
                return null;
        }
        // With clamp false, the crossing of the infinite lines is returned even when it lies
        // outside both segments.
        return other.start + dv * uc;
    }

    public Vector3D? intersection(LineSegment3D other, bool clamp = true)
    {
        Vector3D dv = other.stop - other.start;
        Vector2D du = this.stop - this.start;
        double D = dv.x * du.y - dv.y * du.x;  //Denominator

        if (D == 0)   //parallell lines
            return null;

        Vector2D dist = this.start - other.start.XY();
        double uc = (dist.x * du.y - dist.y * du.x) / D;

        if (clamp)
        {
            if (uc < 0 || uc > 1)  //Intersection not within other segment
                return null;
        }
        double vc = (dist.x * dv.y - dist.y * dv.x) / D;
        if (clamp)
        {
            if (vc < 0 || vc > 1)  //Intersection not within this segment
                return null;
        }

        return other.start + dv * uc;
    }

    public bool intersect(LineSegment2D other)
    {
        if (this.intersection(other) != null)
            return true;
        else
            return false;
    }

    //Return nearest position on Linesegment and distance to point
    public (Vector2D, double) nearestPoint(Vector2D point)
    {
        Vector2D linesegVec = this.stop - this.start;
        Vector2D pointVec = point - this.start;

        double res = linesegVec.x * pointVec.x + linesegVec.y * pointVec.y;
        double len = linesegVec.x * linesegVec.x + linesegVec.y * linesegVec.y;
        // fac is the projection parameter of point onto the segment. Example: start (0,0), stop
        // (10,0), point (4,3) gives fac 0.4 and the nearest point (4,0) at distance 3. A
        // zero-length segment makes len 0, so fac is taken as 0 and the start point is
        // returned.
        double fac = len == 0 ? 0 : res / len;

        Vector2D res_point;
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

        return (res_point, res_point.distanceTo(point));
    }

    public double distanceToPoint(Vector2D point) => this.nearestPoint(point).Item2;

    /// <summary>
    /// Returns a point on this segment and its distance to other.
    /// </summary>
    public (Vector2D, double) nearestPointFromLine(LineSegment2D other)
    {
        Vector2D? intersection = this.intersection(other, true);
        if (intersection != null)
        {
            
            return (intersection.Value, 0);
        }

        // Without a crossing, the shortest gap between two segments is at an endpoint of one of
        // them, so four endpoint-to-segment distances are compared. If an endpoint of this is
        // closest, that endpoint is returned; if an endpoint of other is closest, its projection
        // onto this is returned.
        double minDistance = other.distanceToPoint(this.start);
        Vector2D nearestThisLineSegPoint = this.start;

        double dist1 = other.distanceToPoint(this.stop);
        if(dist1 < minDistance)
        {
            minDistance = dist1;
            nearestThisLineSegPoint = this.stop;
        }

        (Vector2D, double) nearest_point = this.nearestPoint(other.start);

        if(nearest_point.Item2 < minDistance)
        {
            minDistance = nearest_point.Item2;
            nearestThisLineSegPoint = nearest_point.Item1;
        }

        nearest_point = this.nearestPoint(other.stop);

        if (nearest_point.Item2 < minDistance)
        {
            minDistance = nearest_point.Item2;
            nearestThisLineSegPoint = nearest_point.Item1;
        }
        return (nearestThisLineSegPoint, minDistance);
    }
}
