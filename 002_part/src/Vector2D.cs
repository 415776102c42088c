using System;

/// <summary>
/// Mutable 2D vector used for map positions and directions.
/// </summary>
public struct Vector2D
{
    public double x { get; set; }
    public double y { get; set; }	
    public Vector2D(double x, double y)
    {
        this.x = x;
        this.y = y;
    }

    /// <summary>
    /// Index 0 is x and 1 is y; any other index throws.
    /// </summary>
    public double this[int index]
    {
        //returns a copy of the value
        //structs are value(as oppose to objects that are reference) types so this get a coopy
        get
        {
            if (index == 0) return x;
            else if (index == 1) return y;
            else throw new IndexOutOfRangeException("Vector2D index out of range.");
        }
        set
        {
            if (index == 0) x = value;
            else if (index == 1) y = value;
            else throw new IndexOutOfRangeException("Vector2D index out of range.");
        }
    }

    //Operator + and - add and subtract corresponding elements from the vectors.
    public static Vector2D operator -(Vector2D left, Vector2D right)
    {
        return new Vector2D(left.x - right.x, left.y - right.y);
    }
    public static Vector2D operator +(Vector2D left, Vector2D right)
    {
        return new Vector2D(left.x + right.x, left.y + right.y);
    }

    // * with scalar
    public static Vector2D operator *(Vector2D left, double scale)
    {
        return new Vector2D(left.x * scale, left.y * scale);
    }

    /// <summary>
    /// Euclidean distance, symmetric in both points.
    /// </summary>
    public double distanceTo(Vector2D v)
    {
        return (v - this).length();
    }
    public double length()
    {
        return Math.Sqrt(x * x + y * y);
    }	
}
