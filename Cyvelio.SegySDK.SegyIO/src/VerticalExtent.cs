namespace Cyvelio.SegySDK.SegyIO;

/// <summary>
/// Represents vertical extent that can be used as vertical measurements of seismic trace data.
/// </summary>
public class VerticalExtent
{
    /// <summary>
    /// The initial value of vertical extent.
    /// </summary>
    public double First { get; private set; }
    /// <summary>
    /// The last value of vertical extent.
    /// </summary>
    public double Last { get; private set; }
    /// <summary>
    /// The step distance between any two values in vertical extent.
    /// </summary>
    public double Step { get; private set; }
    /// <summary>
    /// The total count of values in vertical extent.
    /// </summary>
    public int Count { get; }
    /// <summary>
    /// The domain of vertical extent - Time or Depth.
    /// </summary>
    public VerticalDomain Domain { get; private set; }
    /// <summary>
    /// The unit of measure within vertical domain.
    /// </summary>
    public VerticalUnitOfDomain Unit { get; }

    /// <summary>
    /// Instantiates the vertical extent class.
    /// </summary>
    /// <param name="first">The initial value of vertical extent.</param>
    /// <param name="last">The last value of vertical extent.</param>
    /// <param name="step">The step distance between any two values in vertical extent.</param>
    /// <param name="domain">The domain of vertical extent - Time or Depth.</param>
    /// <param name="unit">The unit of measure within vertical domain.</param>
    public VerticalExtent(double first, double last, double step, VerticalDomain domain, VerticalUnitOfDomain unit)
    {
        First = first;
        Last = last;
        Step = step;
        Domain = domain;
        Unit = unit;
        // Count is set last because CalculateCount reads First, Last and Step, which must already
        // be assigned.
        Count = CalculateCount();
    }

    private int CalculateCount()
    {
        // A span shorter than one step, including Last below First, yields a single value rather
        // than zero or a negative count.
        if(Last - First < Step)
        {
            return 1;
        }

        // Values are scaled by 1000 and nudged up so that float error does not drop a value on
        // truncation. Example: first 0, last 4, step 0.004 gives about 0, 4000.00001, 4.00001, so
        // the count is (4000 - 0) / 4 = 1000.
        var first = RoundUp(First);
        var last = RoundUp(Last);
        var step = RoundUp(Step);
        if (Math.Abs(step) >= 1) // To calculate number of values for rounded figures
        {
            // Integer division truncates, so a span that is not a whole number of steps rounds
            // down.
            return ((int)last - (int)first) / (int)step;
        }
        // Vertical extents are small, so calculate count with some tweaks
        return (int)((last - first) / step);
    }

    private double RoundUp(double value)
    {
        // The delta is added only when it moves the value past an integer boundary. For example,
        // 0.004 * 1000 may come out as 3.9999999, which becomes 4.00001. Values already at or just
        // above an integer stay as they are.
        const double delta = 0.00001;
        var round = value * 1000;
        if (Math.Floor(round) < Math.Floor(round + delta))
        {
            return round + delta;
        }

        return round;
    }
}
