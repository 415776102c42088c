/*
 * Counts samples into bins of fixed width created only when a sample first lands in them, so
 * values outside the construction range are still counted. The width is a 256th of the initial
 * range, and a bin key is the sample's offset from the initial minimum divided by that width.
 * Counts are kept in a sorted dictionary by key. Bins() then merges runs of neighbouring keys, so
 * the returned array stays near 256 entries and spans only from the lowest key seen to the
 * highest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvelio.VolumeReader;

namespace Cyvelio.OpenVds
{
    public class AdaptiveSampleHistogram : Cyvelio.VolumeReader.ISampleHistogram
    {
        private readonly SortedDictionary<int, int> _bins;
        private int _count;
        private readonly double binWidth;
        private readonly double initialMin;
        private readonly double initialMax;

        public AdaptiveSampleHistogram(int count, double min, double max)
        {
            // The count argument is ignored; SampleCount counts the samples added.
            _count = 0;
            _bins = new SortedDictionary<int, int>();

            // Key k covers [min + k*binWidth, min + (k+1)*binWidth); e.g. min 0 and max 512 give
            // width 2, so a sample of 5 goes to key 2 and a sample of -1 to key -1.
            binWidth = (max - min)/256;
            initialMin = min;
            initialMax = max;
        }

        public long SampleCount => _count;

        public double MinValue
        {
            get
            {
                // Needs at least one added sample, because First() throws on an empty dictionary;
                // the result is the lower edge of the lowest key.
                var minBin = _bins.First().Key;
                return initialMin + minBin * binWidth;
            }
        }

        public double MaxValue
        {
            get
            {
                var maxBin = _bins.Last().Key;
                // Upper edge of the highest key, so it can exceed the initial maximum when larger
                // samples were added.
                return initialMin + (maxBin + 1) * binWidth;
            }
        }


        public long[] Bins()
        {
            if (_bins.Count == 0)
                throw new Exception("Histogram is empty");

            //Get the total number of counts between the smallest and highest bin  
            var minBin = _bins.First().Key;
            var maxBin = _bins.Last().Key;
            var minValue = initialMin + minBin * binWidth;
            var nBins = maxBin - minBin + 1;

            // Calculate bin width factor
            int newWbFactor = Math.Max(1, (int)Math.Floor(nBins / 256.0));
            int maxBin2 = (int)Math.Ceiling((double)nBins / newWbFactor);
            var bins = new long[maxBin2];

            for (int iBin = 0; iBin < maxBin2; iBin++)
            {
                int sum = 0;
                for (int i = 0; i < newWbFactor; i++)
                {
                    int slowBin = minBin + iBin * newWbFactor + i;
                    // Keys that were never filled count as zero, so gaps between used keys show up
                    // as empty bins.
                    if (_bins.ContainsKey(slowBin))
                        sum += _bins[slowBin];
                }
                bins[iBin] = sum;
            }
            return bins;
        }

 
        public void Add(float[] data)
        {
            _count += data.Length;
            foreach (var sample in data)
            {
                var bin = (int)Math.Floor((sample - initialMin) / binWidth);
                // A sample exactly at the initial maximum would fall in key 256; it is moved down
                // into key 255 so the top edge stays inside the initial range.
                if(sample == initialMax)
                {
                    bin--; //to make sure that the bin is in the range 0-255
                }
                if (!_bins.ContainsKey(bin))
                    _bins[bin] = 0;
                _bins[bin]++;


            }
        }
    }
}
