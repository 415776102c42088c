/*
 * Static helpers for converting feet to meters and for interpolating a value at position t from
 * samples taken at known positions.
 */
namespace Cyvelio
{
    public class AGSModel
    {
        public AGSModel()
        {
        }
    }


    public class Ma
    {
        public static double METERS_PER_FOOT = 0.3048;

        /// <summary>
        /// Example: t0=0, v0=10, t1=2, v1=20 and t=0.5 give 0.75*10 + 0.25*20 = 12.5.
        /// </summary>
        public static double linearInterpolate2Values(double t, double v0, double t0, double v1, double t1)
        {
            return (t1 - t) / (t1 - t0) * v0 + (t - t0) / (t1 - t0) * v1;
        }
        public static double cubicInterpolate4Values(double t, double v0, double t0, double v1, double t1, double v2, double t2, double v3, double t3)
        {
            double left = 0;
            if (t2 > t0)
            {
                left = (v2 - v0) / (t2 - t0) * (t2 - t1);
            }
            double right = 0;
            if (t3 > t1)
            {
                right = (v3 - v1) / (t3 - t1) * (t2 - t1);
            }
            // Scales t to 0..1 over t1..t2, where the cubic returns v1 at 0 and v2 at 1. left and
            // right are the slopes through the neighbouring samples, scaled by t2-t1, and each
            // stays 0 when its outer position does not increase.
            t = (t - t1) / (t2 - t1);
            double v = 2 * v1 - 2 * v2 + left + right;
            double w = -3 * v1 + 3 * v2 - 2 * left - right;
            double b = left;
            double c = v1;
            return v * t * t * t + w * t * t + b * t + c;
        }
    }
}
