/*
 * Exposes a histogram of sample values: the sample count, the value range and the bin counts.
 */
namespace Cyvelio.VolumeReader
{
    public interface ISampleHistogram
    {
        long SampleCount { get; }
        double MinValue { get; }
        double MaxValue { get; }
        long[] Bins();
    }
}
