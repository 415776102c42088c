/*
 * Takes count, range and mean from a first pass, then sums the squared deviations of the finite
 * samples from that mean.
 */
using Cyvelio.VolumeReader;

namespace Cyvelio.OpenVds;

public class StatisticsSecondPass : ISampleStatistics
{
    public long Count { get; private set; }

    public double Sum { get; private set; }

    public double Ssq { get; private set; }

    public double MinValue { get; private set; }

    public double MaxValue { get; private set; }

    public double Avg { get; private set; }

    private double devSqSum;

    /// <summary>
    /// Count and Sum are fixed here from the arguments and Add only grows Ssq, so the result holds
    /// only when Add sees the same data the first pass saw.
    /// </summary>
    public StatisticsSecondPass(double min, double max, long count, double avg)
    {
        MinValue = min;
        MaxValue = max;
        Count = count;
        Avg = avg;
        Sum = avg * count;
        Ssq = 0;
    }

    public void Add(float[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            var val = data[i];
            if (!float.IsNaN(val) && float.IsFinite(val))
            {
                var delta = val - Avg;
                Ssq += delta * delta;
            }
        }
    }
}
