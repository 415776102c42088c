/*
 * Two histograms over sample values, each filled by repeated Add calls. SampleHistogram has a
 * fixed range and 256 bins and clamps outliers into the end bins. AdaptiveSampleHistogram keeps
 * the bin width of 256 bins over its initial range but stores bins sparsely, so values outside
 * that range open new bins and the reported range and bin list widen to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvelio.VolumeReader;

namespace Cyvelio.OpenVds;

public class SampleHistogram(int count, double min, double max) : ISampleHistogram
{
    private readonly long[] _bins = new long[256];

    /// <summary>
    /// Reports the count given at construction, not the number of values added.
    /// </summary>
    public long SampleCount => count;
    
    public double MinValue { get; private set; } = min;

    public double MaxValue { get; private set; } = max;


    public long[] Bins()
    {
        return _bins;
    }

    /// <summary>
    /// Bin width is the range over 256. With min 0 and max 256 the width is 1, so 10.7 lands in bin
    /// 10, 256 is clamped to bin 255 and -3 to bin 0.
    /// </summary>
    public void Add(float[] data)
    {

        var delta = (MaxValue - MinValue) / _bins.Length;
        foreach (var f in data)
        {
            var idx = (int)((f - MinValue) / delta);
            if (idx < 0)
            {
                idx = 0;
            }

            if (idx >= _bins.Length)
            {
                idx = _bins.Length - 1;
            }
            _bins[idx]++;
        }
    }
}

public class AdaptiveSampleHistogram(int count, double min, double max) : ISampleHistogram
{
    /// <summary>
    /// Maps a bin index, counted from initialMin in steps of binWidth, to its sample count; indices
    /// may be negative or above 255.
    /// </summary>
    private readonly SortedDictionary<int, int> _bins = new();
    private readonly int _count = count;
    private readonly double binWidth = (max - min) / 256.0;
    private readonly double initialMin = min;
    private readonly double initialMax = max;

    public long SampleCount => _count;

    /// <summary>
    /// Lower edge of the first occupied bin; on an empty histogram First throws
    /// InvalidOperationException.
    /// </summary>
    public double MinValue
    {
        get
        {
            var i = _bins.First().Key;
            var first = this.initialMin + (i * this.binWidth);
            return first;
        }
    }

    /// <summary>
    /// Upper edge of the last occupied bin: with initialMin 0 and width 1, a value of 300.5 falls
    /// in bin 300 and gives 301.
    /// </summary>
    public double MaxValue
    {
        get
        {
            var i = _bins.Last().Key;
            var l = this.initialMin + ((i + 1) * this.binWidth);
            return l;
        }
    }


    /// <summary>
    /// Merges runs of factor adjacent bins, where factor is the occupied span over 256 rounded
    /// down, at least 1, and absent indices count as zero. A span of 600 bins gives factor 2 and
    /// 300 results; a span under 256 is returned unmerged.
    /// </summary>
    public long[] Bins()
    {
        if (_bins.Count == 0)
        {
            throw new Exception("Histogram is empty");
        }

        var firstBin = _bins.First().Key;
        var lastBin = _bins.Last().Key;
        var firstVal = this.initialMin + (firstBin * this.binWidth);
        var lastVal = this.initialMin + ((lastBin + 1)  * this.binWidth);
        var binCount = lastBin - firstBin + 1;
        var factor = Math.Max(1, (int)Math.Floor((double)(binCount/256.0)));
        var alignedBinCount = (int)Math.Ceiling((double)binCount/factor);
        var result = new long[alignedBinCount];
        for (int i = 0; i < alignedBinCount; i++)
        {
            int sum = 0;
            for (int j = 0; j < factor; j++)
            {
                var idx = firstBin +  i * factor + j;
                if (_bins.ContainsKey(idx))
                {
                    sum += _bins[idx];
                }
            }

            result[i] = sum;
        }
        
        return result;
    }
    
    
    public void Add(float[] data)
    {
        foreach (var f in data)
        {
            var delta = this.binWidth;
            var idx = (int)Math.Floor((f-this.initialMin) / delta);
            // A value exactly at initialMax would floor to bin 256, so it goes into bin 255, the
            // top bin of the initial range.
            if (f == this.initialMax)
            {
                idx--;
            }

            if (!this._bins.ContainsKey(idx))
            {
                this._bins[idx] = 0;
            }

            this._bins[idx]++;
        }
    }
}
