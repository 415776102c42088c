/*
 * Orders trace-pair results by ascending zScore and breaks ties on traceIndex1; traceIndex2 and
 * euclidDistance never affect the order.
 */
using System;

namespace Cyvelio
{
    public struct ZScore : IComparable<ZScore>
    {
        public long traceIndex1;
        public long traceIndex2;
        public double euclidDistance;
        public double zScore;

        public int CompareTo(ZScore other)
        {
            int compare = this.zScore.CompareTo(other.zScore);
            return compare != 0 ? compare : this.traceIndex1.CompareTo(other.traceIndex1);
        }
    }
}
