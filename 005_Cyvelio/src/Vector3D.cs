/// <summary>
/// A mutable 3D value type with an indexer, component-wise arithmetic and Euclidean length; XY
/// drops z for planar work.
/// </summary>
public struct Vector3D
{
    public Double x {get;set;}
    public Double y {get;set;}
    public Double z {get;set;}
    public Vector3D(Double x, Double y, Double z) { this.x = x; this.y = y; this.z = z; }
    /// <summary>
    /// Indices 0, 1 and 2 select x, y and z; any other index throws.
    /// </summary>
    public Double this[Int32 index] 
    {
        get 
        {
            if(index == 0) return this.x;
            else if(index == 1) return this.y;
            else if(index == 2) return this.z;
            else throw new System.IndexOutOfRangeException("Vector3D index out of range.");
        }
        set
        {
            if (index == 0) { this.x = value; }
            else if (index == 1) { this.y = value; }
            else if (index == 2) { this.z = value; }
            else throw new System.IndexOutOfRangeException("Vector3D index out of range.");
        }
    }

    /// <summary>
    /// LineSegment3D measures its distances through this, so z, which carries vertex indices for
    /// the search tree, does not affect them.
    /// </summary>
    public Vector2D XY()
    {
        return new Vector2D(this.x, this.y);
    }
    
    public static Vector3D operator-(Vector3D left, Vector3D right) { return new Vector3D(left.x - right.x, left.y - right.y, left.z - right.z); }
    public static Vector3D operator+(Vector3D left, Vector3D right) { return new Vector3D(left.x + right.x, left.y + right.y, left.z + right.z); }
    public static Vector3D operator*(Vector3D left, Double scale) { return new Vector3D(left.x * scale, left.y * scale, left.z * scale); }

    /// <summary>
    /// Uses all three coordinates; a planar distance needs XY first, as LineSegment3D does.
    /// </summary>
    public double distanceTo(Vector3D v) { return (v - this).length(); }
    public double length() { return Math.Sqrt(x*x + y*y + z*z);  }
    
}
