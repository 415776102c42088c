/*
 * Collects header fields to extract from each trace and stores the extracted integers in one flat
 * array, with one row of Filters.Count values per trace. Callers add all filters, call Allocate
 * with the trace count, let a SEGYReader fill Values through ReadTraceHeaders, then read results
 * by trace and filter index.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio
{
    public class SEGYFilter
    {
        public List<KeyValuePair<int, int>> Filters; // Key is byte location and value is byte count
        public int[] Values;
        public SEGYFilter()
        {
            Filters = new List<KeyValuePair<int, int>>();
        }

        /// <summary>
        /// Add filter to segmy loading
        /// </summary>
        /// <returns>filter index</returns>
        public int AddFilter(int pos, int bytes)
        {
            // The position is stored zero-based, so 189 is kept as 188. The returned index is the
            // column GetValue uses.
            Filters.Add(new KeyValuePair<int, int>(pos - 1, bytes));
            return Filters.Count - 1;
        }

        /// <summary>
        /// Add filter to segmy loading
        /// </summary>
        /// <returns>filter index</returns>
        public int AddFilter(SEGYPos pos, int bytes)
        {
            int position_int = Convert.ToInt32(pos);
            return AddFilter(position_int, bytes);
        }

        public int GetValue(long trace, int index)
        {
            int filter_count = Filters.Count;
            // Lookup is row-major: with 3 filters, trace 2 and index 1 read Values[7].
            long value_index = trace * filter_count + index;
            return Values[value_index];
        }

        public double GetScaledValue(long trace, int index, int scalar_index)
        {
            double value = GetValueAsDouble(trace, index);
            // The scalar comes from another filter column of the same trace, so that field must
            // have been added as a filter too.
            int scalar = GetValue(trace, scalar_index);
            return ApplyScalar(value, scalar);                
        }

        /// <summary>
        /// Scalars below -1 divide and scalars above 1 multiply, while -1, 0 and 1 leave the value
        /// unchanged; 12345 with -100 gives 123.45.
        /// </summary>
        public static double ApplyScalar(double value, int scalar)
        { 
            if (scalar < -1)
            {
                value = value / (-scalar);
            }
            else if (scalar > 1)
            {
                value = value * scalar;
            }
            return value;
        }

        public double GetValueAsDouble(long trace, int index)
        {
            int filter_count = Filters.Count;
            return Convert.ToDouble(Values[trace * filter_count + index]);
        }

        public double GetValueAsDouble(long trace, int index, int scalar)
        {
            double value = GetValueAsDouble(trace, index);
            return ApplyScalar(value, scalar);
        }

        public void Allocate(long number_of_traces)
        {
            int filter_count = Filters.Count;
            // Call this after the last AddFilter, because GetValue uses the filter count at read
            // time as the row width.
            Values = new int[filter_count * number_of_traces];
        }

        public int IndexOfPosition(int pos)
        {
            for (int i = 0; i < Filters.Count; i++)
            {
                // The stored key is compared to pos - 1, so this takes the same 1-based position
                // given to AddFilter. The first match wins, and -1 means absent.
                if (Filters[i].Key == pos - 1)
                    return i;
            }
            return -1;
        }

        public int IndexOfPosition(SEGYPos pos)
        {
            int pos_int = Convert.ToInt32(pos);
            return IndexOfPosition(pos_int);
        }


    }
}
