using System;
using Microsoft.Extensions.Logging;
using Cyvelio.GroundModel.Core.Services;

namespace Cyvelio.GroundModel.Core.SegyScanner;

/// <summary>
/// Pure numeric helpers for the scanner: build a fixed-width amplitude
/// histogram, compute min/max/mean of a float span. Deterministic, no IO.
/// </summary>
public static class HistogramCalculator
{
    /// <summary>
    /// Bin <paramref name="samples"/> into <paramref name="binCount"/> equal
    /// bins spanning [min, max]. All-equal data lands entirely in Counts[0]
    /// (no division by zero); empty input yields an all-zero result.
    /// </summary>
    public static HistogramBins Calculate(ReadOnlySpan<float> samples, int binCount)
    {
        // Fewer than two bins would make the histogram meaningless.
        if (binCount < 2)
            throw new ArgumentException("binCount must be at least 2", nameof(binCount));

        var counts = new int[binCount];

        if (samples.Length == 0)
            return new HistogramBins(counts, 0f, 0f);

        var min = samples[0];
        var max = samples[0];
        for (var i = 1; i < samples.Length; i++)
        {
            var v = samples[i];
            if (v < min) min = v;
            if (v > max) max = v;
        }

        var range = max - min;
        // Without this branch width would be zero and the division below would give NaN or
        // infinity.
        if (range == 0f)
        {
            counts[0] = samples.Length;
            return new HistogramBins(counts, min, max);
        }

        // Example: min 0, max 10, 4 bins gives width 2.5; a sample of 6 falls in bin 2.
        var width = range / binCount;
        for (var i = 0; i < samples.Length; i++)
        {
            var idx = (int)((samples[i] - min) / width);
            // Only the maximum sample maps exactly to binCount; it is folded into the last bin so
            // the top edge is inclusive.
            if (idx == binCount) idx = binCount - 1;
            counts[idx]++;
        }

        return new HistogramBins(counts, min, max);
    }

    /// <summary>
    /// Min, max and mean; an empty span gives zeros. The sum is accumulated in double to limit
    /// rounding over long traces.
    /// </summary>
    public static SampleStats ComputeStats(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
            return new SampleStats(0f, 0f, 0.0);

        var min = samples[0];
        var max = samples[0];
        var sum = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            var v = samples[i];
            if (v < min) min = v;
            if (v > max) max = v;
            sum += v;
        }
        return new SampleStats(min, max, sum / samples.Length);
    }
}
