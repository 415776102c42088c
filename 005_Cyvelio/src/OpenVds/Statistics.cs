/*
 * Gathers count, sum, min, max and the sum of squared deviations over successive batches, so a
 * volume can be handled one slab at a time. Each batch first drops infinite and extreme float
 * values. Its squared deviations from its own mean are then merged into the running total using
 * the usual two-group combination term.
 */
using System;
using System.Linq;

namespace Cyvelio.OpenVds
{
    public class Statistics : Cyvelio.VolumeReader.ISampleStatistics
    {

        private const double Tolerance = 1e-9;

        private double _totalSumOfSquares = 0.0;
        public long Count { get; private set;}
        public double Sum { get; private set;}
        public double Ssq => _totalSumOfSquares;
        public double MinValue { get; private set;}
        public double MaxValue {get; private set;}
        /// <summary>
        /// Gives NaN before any sample is added, since Sum and Count are both 0.
        /// </summary>
        public double Avg => Sum / Count;

        /// <summary>
        /// Min and max start at the given bounds rather than from the data, so they can only widen.
        /// The count argument is ignored and Count starts at 0.
        /// </summary>
        public Statistics(double min, double max, long count)
        {
            MinValue = min;
            MaxValue = max;
            Count = 0;
        }


        public void Add(float[] fArray)
        {
            var dataarray = fArray.Where(f =>
                    !float.IsInfinity(f) &&
                    Math.Abs(f - float.MaxValue) > _totalSumOfSquares &&
                    Math.Abs(f - float.MinValue) > Tolerance)
                .ToArray();
            // A batch with no usable samples leaves every total untouched.
            if (dataarray.Length == 0)
                return;
            Count += dataarray.Length;
            MinValue = Math.Min(MinValue, dataarray.Min());
            MaxValue = Math.Max(MaxValue, dataarray.Max());
            var sum = dataarray.Sum();
            var prevCount = Count - dataarray.Length;
            var prevMean = prevCount > 0 ? Sum / prevCount : 0.0;
            
            Sum += sum;
            // Deviations are taken from this batch's mean and then combined with the earlier
            // total using the shift between the previous mean and the batch mean.
            var mean = (double)sum / dataarray.Length;

            foreach (var val in dataarray)
            {
                var diff = val - mean;
                _totalSumOfSquares += diff*diff;
            }
            if (prevCount > 0)
            {
                // Example of the merge term: 2 earlier samples with mean 1 and a batch of 2 with
                // mean 3 add 2*2 * 2 * 2 / 4 = 4 on top of the within-batch squares.
                var delta = mean - prevMean;
                _totalSumOfSquares += delta * delta * prevCount * dataarray.Length / Count;
            }
        }
    }
}
