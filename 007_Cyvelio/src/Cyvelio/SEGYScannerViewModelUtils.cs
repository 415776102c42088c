using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Cyvelio
{
    public class SEGYScannerViewModelUtils
    {
        // Shift a list of doubles to have a minimum value of 0 
        public static (List<double> shifted_values, double min_delay_rec_time) ShiftToZeroMin(List<double> values)
        {
            // Min throws on an empty list, so callers must pass at least one value.
            double min_delay_rec_time = values.Min();
            // Shifts rather than clips, e.g. [3, 5, 4] gives [0, 2, 1] with minimum 3.
            return (values.Select(t => t-min_delay_rec_time).ToList(), min_delay_rec_time);    
        }
    }
}
