using System.Text.Json;
using Cyvelio.VolumeReader;

namespace Cyvelio.Utils;

public static class SampleHistogramExtensions
{
    /// <summary>
    /// The histogram as the Histogram field of the seismic feature classes holds it: a JSON array
    /// with one {bin, lower, upper, count} object per bin, the bins evenly spread between MinValue
    /// and MaxValue.
    /// </summary>
    public static string HistogramToString(this ISampleHistogram histogram)
    {
        var bins = histogram.Bins();
        var width = (histogram.MaxValue - histogram.MinValue) / bins.Length;
        var elements = new object[bins.Length];
        for (int i = 0; i < bins.Length; i++)
        {
            elements[i] = new
            {
                bin = i,
                lower = histogram.MinValue + i * width,
                upper = histogram.MinValue + (i + 1) * width,
                count = bins[i]
            };
        }
        return JsonSerializer.Serialize(elements);
    }
}
