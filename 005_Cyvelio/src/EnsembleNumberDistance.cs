/*
 * Groups two traces, their ensemble numbers and a distance between them, all as 64-bit integers.
 */
using System;


namespace Cyvelio
{
    internal struct EnsembleNumberDistance
    {
        public Int64 trace0;
        public Int64 trace1;
        public Int64 number0;
        public Int64 number1;
        public Int64 distance;
    }
}
