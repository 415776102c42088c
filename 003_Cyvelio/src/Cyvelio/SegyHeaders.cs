/*
 * Names decimation methods with explicit numeric codes starting at 100; DecimateAverage is an
 * alias with the same value as Average, 102.
 */
#nullable enable

namespace Cyvelio
{
    public enum DecimationType
    {
        LowPass = 100,
        WeightedAverage = 101,
        Average = 102,
        Median = 103,
        Minimum = 104,
        Maximum = 105,
        Decimate = 107,
        DecimateSkipNaN = 108,
        AllZero = 110,
        MostFrequent = 112,
        MostFrequentNon0 = 113,
        AverageNon0 = 114,
        DecimateAverage = Average
    }
}
