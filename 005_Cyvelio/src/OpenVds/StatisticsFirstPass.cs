/*
 * Collects count, sum, min and max of the finite samples in one pass. The results give the range
 * and mean that later passes are built from.
 */
using System;
using System.Linq;

namespace Cyvelio.OpenVds
{
    public class StatisticsFirstPass
    {

        public long Count { get; private set;}
        public double Sum { get; private set;}
        public double MinValue { get; private set;}
        public double MaxValue {get; private set;}

        public double Avg()
        {
            return Sum / Count;
        }
        /// <summary>
        /// Min and max start at opposite infinities so the first finite sample sets both. If no
        /// finite sample arrives they stay infinite, and Avg() gives NaN because Sum and Count are
        /// both 0.
        /// </summary>
        public StatisticsFirstPass()
        {
            MinValue = double.PositiveInfinity;
            MaxValue = double.NegativeInfinity;
            Count = 0;
        }


        public void Add(float[] data)
        {
            for (int ix = 0; ix < data.Length; ix++)
            {
                var f = data[ix];
                // NaN and infinite samples are skipped, so they affect neither the count nor the
                // sum.
                if (!float.IsNaN(f) && float.IsFinite(f))
                {
                    Sum += f;
                    Count++;
                    MinValue = Math.Min(MinValue, f);
                    MaxValue = Math.Max(MaxValue, f);
                }
            }
        }
    }
}
