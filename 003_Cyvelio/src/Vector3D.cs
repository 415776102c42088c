/// <summary>
/// Three-component point or direction with value semantics, used for segment endpoints whose z
/// carries the height. Like Vector2D, it has componentwise arithmetic and scaling by a number. Its
/// indexer maps 0, 1 and 2 to x, y and z and throws for any other index.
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

    public double this[int i]
    {
        get
        {
            if (i == 0)
                return x;
            if(i == 1)
                return y;
            if(i == 2)
                return z;
            throw new IndexOutOfRangeException("Vector3D index out of range.");
        }
        set
        {
            if (i == 0)
                x = value;
            else if (i == 1)
                y = value;
            else if (i == 2)
                z = value;
            else
                throw new IndexOutOfRangeException("Vector3D index out of range.");
        }

    }

    /// <summary>
    /// Drops z; the search code calls this whenever a distance or a test must be made in plan view.
    /// </summary>
    public Vector2D XY()
    {
        return new Vector2D(this.x, this.y);
    }

    public static Vector3D operator -(Vector3D left, Vector3D right)
    {
        return new Vector3D(left.x - right.x, left.y - right.y, left.z - right.z);
    }

    public static Vector3D operator +(Vector3D left, Vector3D right)
    {
        return new Vector3D(left.x + right.x, left.y + right.y, left.z + right.z);
    }

    public static Vector3D operator *(Vector3D left, double scale)
    {
        return new Vector3D(left.x * scale, left.y * scale, left.z * scale);
    }

    public double distanceTo(Vector3D v)
    {
        return (v - this).length();
    }
    public double length()
    {
        return Math.Sqrt((x * x) + (y * y) + (z * z));
    }
}
