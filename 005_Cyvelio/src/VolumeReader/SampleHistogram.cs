/*
 * Declares summary statistics (count, sum, sum of squares, minimum, maximum and average) and a
 * histogram with sample count, value range and bin counts.
 */
namespace Cyvelio.VolumeReader;

public interface ISampleStatistics
{
    long Count { get; }
    double Sum { get; }
    double Ssq { get; }
    double MinValue { get; }
    double MaxValue { get; }

    double Avg { get; }
}

public interface ISampleHistogram
{
    long SampleCount { get; }
    double MinValue { get; }
    double MaxValue { get; }

    long[] Bins();
}
