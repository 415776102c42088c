public class LineSegment2D
{
    public Vector2D start;
    public Vector2D stop;
    
    public LineSegment2D(Vector2D start, Vector2D stop)
    {
        this.start = start;
        this.stop = stop;
    }

    public double center(int dim)
    {
        return (start[dim] + stop[dim])/2.0;
    }

    public double length()
    {
        return start.distanceTo(stop);
    }

    /// <summary>
    /// This function returns the coordinates of the intersection point (or null).
    /// Note that "clamp" is set to true by default to ensure the intersection is within the segment (not extended).
    /// Taken from: http://www.cplusplus.com/forum/games/53238/
    /// </summary>
    /// <param name="other">The other line.</param>
    /// <param name="clamp">If clamp is false, the line intersection doesn't have to be on the segment</param>
    /// <returns></returns>
    public Vector2D? intersection(LineSegment2D other, bool clamp = true) 
    {
        Vector2D e1 = other.stop - other.start;
        Vector2D e2 = stop - start;
       
        // Cross product of the two directions; zero means the segments are parallel or collinear,
        // and null is returned even if they overlap.
        double d1 = (e1.x * e2.y) - (e1.y*e2.x);
        if (d1 == 0) // On some line
        {
            return null;
        }

        Vector2D d = start - other.start;

        // p is the parameter along other, q the parameter along this segment; with clamp both must
        // lie in 0..1.
        double p = (d.x * e2.y - d.y * e2.x) / d1;
        if (clamp) {
            if (p < 0 || p > 1) {
                return null;
            }
        }
        double q = (d.x * e1.y - d.y * e1.x) / d1;
        if (clamp) {
            if (q < 0 || q > 1) {
                return null;
            }
        }

        return other.start + e1 * p;     
    }


    public Vector3D? intersection(LineSegment3D other, bool clamp = true)
    {
        // Only X and Y of e1 enter the cross products, but the returned point is interpolated in
        // 3D, so the Z of other is interpolated too.
        Vector3D e1 = other.stop - other.start;
        Vector2D e2 = stop - start;

        double d1 = (e1.x * e2.y) - (e1.y*e2.x);
        if (d1 == 0) // On some line
        {
            return null;
        }
        Vector2D d = start - other.start.XY();

        double p = (d.x * e2.y - d.y * e2.x) / d1;
        if (clamp) {
            if (p < 0 || p > 1) {
                return null;
            }
        }
        double q = (d.x * e1.y - d.y * e1.x) / d1;
        if (clamp) {
            if (q < 0 || q > 1) {
                return null;
            }
        }

        return other.start + e1 * p;     
    }

    public bool intersect(LineSegment2D other)
    {
        if (intersection(other) != null) {
            return true;
        }

        return false;
    }

    public (Vector2D, Double) nearestPoint(Vector2D point)
    {
        Vector2D a_to_p = point - start;
        Vector2D a_to_b = stop - start;

        double atb2 = a_to_b.x * a_to_b.x + a_to_b.y * a_to_b.y;
        double atp_dot_atb = a_to_p.x * a_to_b.x + a_to_p.y * a_to_b.y;
        // A zero-length segment makes atb2 zero; t is then taken as 0, so nearest
        // becomes start.
        double t = atb2 == 0 ? 0 : atp_dot_atb / atb2;
        Vector2D nearest;
        if (t >= 1) {
            nearest = stop;
        }
        else if (t <= 0) {
            nearest = start;
        } 
        else {
            nearest = start + a_to_b * t;
        }

        double distance = nearest.distanceTo(point);

        return (nearest, distance);
    }

    /// <summary>
    /// Find the distance of a 2D point to this 2D line segment
    /// </summary>
    /// <param name="point">A 2D point</param>
    /// <returns>The distance to the nearest point</returns>

    public double distanceToPoint(Vector2D point)
    {
        (_, double distance) = nearestPoint(point);
        return distance;
    }

    /// <summary>
    /// When the segments do not cross, the closest pair always has an endpoint on one side, so the
    /// four endpoint tests below are enough.
    /// </summary>
    public (Vector2D, double) nearestPointFromLine(LineSegment2D other)
    {
        Vector2D? intersection = this.intersection(other);
        
        if (intersection != null)
        {
            return (intersection.Value, 0.0);   
        }

        double min_distance = other.distanceToPoint(start);
        Vector2D p = start;
        double tmp_distance = other.distanceToPoint(stop);
        if (tmp_distance < min_distance) {
            min_distance = tmp_distance;
            p = stop;
        }

        (Vector2D point, double distance) = nearestPoint(other.start);
        if (distance < min_distance)
        {
            min_distance = distance;
            p = point;
        }

        (point, distance) = nearestPoint(other.stop);
        if (distance < min_distance)
        {
            min_distance = distance;
            p = point;
        }        
        return (p, min_distance);
    }

}
