/// <summary>
/// A mutable 2D value type with component-wise arithmetic and Euclidean length. As a struct it is
/// copied on assignment, so changing a copy's x leaves the original unchanged.
/// </summary>
public struct Vector2D
{
    public Double x {get;set;}
    public Double y {get;set;}
    public Vector2D(Double x, Double y) { this.x = x; this.y = y; }
    /// <summary>
    /// Index 0 is x and 1 is y, and any other index throws; this lets code such as segment centers
    /// and box midpoints work on either axis.
    /// </summary>
    public Double this[Int32 index] 
    {
        get 
        {
            if(index == 0) return this.x;
            else if(index == 1) return this.y;
            else throw new System.IndexOutOfRangeException("Vector2D index out of range.");
        }
        set
        {
            if(index == 0) this.x = value;
            else if(index == 1) this.y = value;
            else throw new System.IndexOutOfRangeException("Vector2D index out of range.");
        }
    }
    
    public static Vector2D operator-(Vector2D left, Vector2D right) { return new Vector2D(left.x - right.x, left.y - right.y); }
    public static Vector2D operator+(Vector2D left, Vector2D right) { return new Vector2D(left.x + right.x, left.y + right.y); }
    public static Vector2D operator*(Vector2D left, Double scale) { return new Vector2D(left.x * scale, left.y * scale); }

    /// <summary>
    /// Euclidean distance; the argument order does not change the result.
    /// </summary>
    public double distanceTo(Vector2D v) { return (v - this).length(); }
    public double length() { return Math.Sqrt(x*x + y*y);  }
    
}
