/*
 * Counts finite samples and tracks their sum, min and max, giving the range and mean that a second
 * pass needs.
 */
using System;

namespace Cyvelio.OpenVds;

public class StatisticsFirstPass
{
    public long Count { get; private set; }

    public double Sum { get; private set; }

    public double MinValue { get; private set; }

    public double MaxValue { get; private set; }

    public double Avg()
    {
        return Sum / Count;
    }

    /// <summary>
    /// Min and max start at opposite infinities and Avg is 0/0, which is NaN, until a finite value
    /// arrives.
    /// </summary>
    public StatisticsFirstPass()
    {
        MinValue = Double.PositiveInfinity;
        MaxValue = Double.NegativeInfinity;
        Count = 0;
    }

    public void Add(float[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            var val = data[i];
            if (!float.IsNaN(val) && float.IsFinite(val))
            {
                Sum += val;
                Count++;
                MinValue = Math.Min(MinValue, val);
                MaxValue = Math.Max(MaxValue, val);
            }
        }
    }
}
