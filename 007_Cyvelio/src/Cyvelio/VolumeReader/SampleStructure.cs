/*
 * Defines summary statistics over volume samples, including count, sum, extremes and average, and
 * an enum of sample data types whose values start at 1000.
 */
namespace Cyvelio.VolumeReader
{
    public interface ISampleStatistics
    {
        long Count { get; }
        double Sum { get; }
        double Ssq { get; }
        double MinValue { get; }
        double MaxValue { get; }
        double Avg { get; }
    }

    public enum SampleDataType
    {
        unknown = 1000,
        int8 = 1001,
        int16 = 1002,
        float32 = 1003
    }
}
