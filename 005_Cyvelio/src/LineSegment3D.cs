/// <summary>
/// A 3D segment whose distance queries work in the XY plane, while the points it returns keep an
/// interpolated z; the search tree uses that z to carry a vertex index.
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

    public Double center(Int32 dim)
    {
        return (start[dim]+stop[dim])/2.0;
    }

    public double length()
    {
        return start.distanceTo(stop);
    }

    public LineSegment2D XY()
    {
        return new LineSegment2D(start.XY(), stop.XY());
    }

    /// <summary>
    /// Projects point onto the segment in XY, clamps t to [0,1] and interpolates all three
    /// coordinates, but measures distance in XY only. Example: start z 4, stop z 5 and a projection
    /// at t 0.3 give z 4.3. A segment with no XY extent yields start.
    /// </summary>
    public (Vector3D, Double) nearestPoint2D(Vector2D point)
    {
        Vector2D a_to_p = point - start.XY();
        Vector3D a_to_b = stop - start;

        double atb2 = a_to_b.x * a_to_b.x + a_to_b.y * a_to_b.y;
        double atp_dot_atb = a_to_p.x * a_to_b.x + a_to_p.y * a_to_b.y;
        double t = atb2 > 0.0 ? atp_dot_atb / atb2 : 0.0;
        Vector3D nearest;
        if (t >= 1.0) {
            nearest = stop;
        }
        else if (t <= 0.0) {
            nearest = start;
        } 
        else {
            nearest = start + a_to_b * t;
        }
        double distance = nearest.XY().distanceTo(point);

        return (nearest, distance);
    }


    /// <summary>
    /// Every candidate lies on this segment: a crossing point, one of this segment's ends, or its
    /// nearest point to one of other's ends. The smallest XY distance wins, and a crossing gives
    /// zero.
    /// </summary>
    public (Vector3D, double) nearestPointFromLine2D(LineSegment2D other)
    {
        // other.intersection(this) interpolates along this segment, so the crossing point keeps
        // this segment's z.
        Vector3D? intersection = other.intersection(this);
        
        if (intersection != null)
        {
            return (intersection.Value, 0.0);
        }

        double min_distance = other.distanceToPoint(start.XY());
        Vector3D p = start;
        double tmp_distance = other.distanceToPoint(stop.XY());
        if (tmp_distance < min_distance) {
            min_distance = tmp_distance;
            p = stop;
        }

        (Vector3D point, double distance) = nearestPoint2D(other.start);
        if (distance < min_distance)
        {
            min_distance = distance;
            p = point;
        }

        (point, distance) = nearestPoint2D(other.stop);
        if (distance < min_distance)
        {
            min_distance = distance;
            p = point;
        }        

        return (p, min_distance);
    }

}
