/*
 * Counts samples into 256 equal-width bins over a range fixed at construction. Samples below or
 * above the range are clamped into the first or last bin.
 */
using Cyvelio.VolumeReader;

namespace Cyvelio.OpenVds
{
    public class SampleHistogram: ISampleHistogram
    {
        private readonly long[] _bins;
        private readonly int _count;

        public SampleHistogram(int count, double min, double max)
        {
            // The given count is reported as SampleCount as it is, not counted from the samples
            // added.
            _count = count;
            _bins = new long[256];
            MinValue = min;
            MaxValue = max;
        }


        public long SampleCount => _count;

        public double MinValue { get; private set; }

        public double MaxValue { get; private set; } 

        public long[] Bins() => _bins;

        public void Add(float[] data)
        {
            var binwidth = (this.MaxValue - this.MinValue) / _bins.Length;
            foreach (var d in data)
            {
                // E.g. range 0 to 256 has width 1, so 3.7 goes to bin 3, while exactly 256 maps to
                // 256 and is clamped to 255.
                int bin = (int)((d - MinValue) / binwidth);
                if (bin < 0) bin = 0; // Clamp to first bin
                if (bin >= _bins.Length) bin = _bins.Length - 1; // Clamp to last bin
                _bins[bin]++;
            }
        }

       
    }
}
