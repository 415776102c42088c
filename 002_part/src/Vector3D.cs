using System;

/// <summary>
/// Mutable 3D vector; z carries a height or depth alongside an x,y position.
/// </summary>
public struct Vector3D
{
    public double x { get; set; }
    public double y { get; set; }
    public double z { get; set; }

    public Vector3D(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    /// <summary>
    /// Index 0 is x, 1 is y and 2 is z; any other index throws.
    /// </summary>
    public double this[int index]
    {
        //returns a copy of the value
        //structs are value(as oppose to objects that are reference) types so this get a coopy
        get
        {
            if (index == 0) return x;
            else if (index == 1) return y;
            else if (index == 2) return z;
            else throw new IndexOutOfRangeException("Vector3D index out of range.");
        }
        set
        {
            if (index == 0) x = value;
            else if (index == 1) y = value;
            else if (index == 2) z = value;

            else throw new IndexOutOfRangeException("Vector3D index out of range.");
        }
    }

    /// <summary>
    /// Drops z, so 2D searches can use 3D points.
    /// </summary>
    public Vector2D XY()
    {
        return new Vector2D(x, y);
    }

    //Operator + and - add and subtract corresponding elements from the vectors.
    public static Vector3D operator -(Vector3D left, Vector3D right)
    {
        return new Vector3D(left.x - right.x, left.y - right.y, left.z - right.z);
    }
    public static Vector3D operator +(Vector3D left, Vector3D right)
    {
        return new Vector3D(left.x + right.x, left.y + right.y, left.z + right.z);
    }

    // * with scalar
    public static Vector3D operator *(Vector3D left, double scale)
    {
        return new Vector3D(left.x * scale, left.y * scale, left.z * scale);
    }

    /// <summary>
    /// Full 3D distance; the 2D searches use XY().distanceTo instead.
    /// </summary>
    public double distanceTo(Vector3D v)
    {
        return (v - this).length();
    }
    public double length()
    {
        return Math.Sqrt(x * x + y * y + z * z);
    }
}
