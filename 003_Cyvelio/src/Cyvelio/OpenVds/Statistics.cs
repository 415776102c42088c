/*
 * Accumulates count, sum, min, max and sum of squared deviations over batches of floats in one
 * pass, so a volume can be summarised slab by slab without keeping earlier slabs.
 */
using System;
using System.Linq;
using Cyvelio.VolumeReader;

namespace Cyvelio.OpenVds
{
    public class Statistics : ISampleStatistics
    {
        private const double Tolerance = 0.000000001;

        public long Count { get; private set; }

        public double Sum { get; private set; }

        public double Ssq => _totalSumOfSquares;

        public double MinValue { get; private set; }

        public double MaxValue { get; private set; }

        public double Avg => Sum / Count;

        private double _totalSumOfSquares;

        /// <summary>
        /// Min and max start from the given range and can only widen beyond it; Count starts at 0
        /// and grows only with accepted values.
        /// </summary>
        public Statistics(double min, double max, long count)
        {
            MinValue = min;
            MaxValue = max;
            Count = 0;
        }

        /// <summary>
        /// Infinite values and those the condition filters near the float limits are dropped, and a
        /// batch left empty changes nothing.
        /// </summary>
        public void Add(float[] fArray)
        {
            var okValueCondition = new Func<float, bool>((f) =>
                !Single.IsInfinity(f)
                && Math.Abs(f - Single.MaxValue) > _totalSumOfSquares
                && Math.Abs(f - Single.MinValue) > Tolerance
            );
            var cleaned = fArray.Where(okValueCondition).ToArray();
            var len = cleaned.Length;
            if (len == 0)
            {
                return;
            }
            
            Count += len;
            MinValue = Math.Min(MinValue, cleaned.Min());
            MaxValue = Math.Max(MaxValue, cleaned.Max());
            
            var sum = cleaned.Sum();
            var prevCount = Count - len;
            var prevMean = prevCount > 0 ? Sum / prevCount : 0.0;
            Sum += sum;
            // Deviations are taken from this batch's mean and then combined with the earlier
            // total using the shift between the previous mean and the batch mean.
            double mean = (double)sum / len;

            foreach (var f in cleaned)
            {
                var value = f - mean;
                _totalSumOfSquares += value * value;
            }
            if (prevCount > 0)
            {
                var delta = mean - prevMean;
                // Adds a term for the shift between the batch mean and the earlier mean. A first
                // batch {1, 3} has mean 2 and sum of squares 2; a second batch {5} adds 0 +
                // 3*3*2*1/3 = 6, giving 8, the same as {1, 3, 5} about mean 3.
                _totalSumOfSquares += delta * delta * prevCount * len / Count;
            }
        }
    }
}
