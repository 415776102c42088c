/// <summary>
/// Plan-view coordinate pair with value semantics: assigning or passing it copies it. Arithmetic is
/// componentwise, and * scales by a number. The indexer maps 0 to x and 1 to y so callers can
/// choose an axis by number, and it throws IndexOutOfRangeException for any other index.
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

    public double this[int i]
    {
        get
        {
            if (i == 0)
                return x;
            if(i == 1)
                return y;
            throw new IndexOutOfRangeException("Vector2D index out of range.");
        }
        set
        {
            if (i == 0)
                x = value;
            else if (i == 1)
                y = value;
            else
                throw new IndexOutOfRangeException("Vector2D index out of range.");
        }

    }

    public static Vector2D operator -(Vector2D left, Vector2D right)
    {
        return new Vector2D(left.x - right.x, left.y - right.y);
    }

    public static Vector2D operator +(Vector2D left, Vector2D right)
    {
        return new Vector2D(left.x + right.x, left.y + right.y);
    }

    public static Vector2D operator *(Vector2D left, double scale)
    {
        return new Vector2D(left.x * scale, left.y * scale);
    }

    public double distanceTo(Vector2D v)
    {
        return (v - this).length();
    }
    public double length()
    {
        // Euclidean length; distanceTo takes the length of the difference.
        return Math.Sqrt((x * x) +  (y * y));
    }
}
