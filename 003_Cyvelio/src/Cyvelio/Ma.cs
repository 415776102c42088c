/*
 * Holds interpolation helpers that the raster buffers use to sample between grid values.
 */
namespace Cyvelio {
  public class Ma {

    /// <summary>
    /// At t = t0 it returns v0 and at t = t1 it returns v1; equal t0 and t1 divide by zero.
    /// </summary>
    public static double linearInterpolate2Values(double t, double v0, double t0, double v1, double t1) {
      return (((t1 - t) / (t1 - t0)) * v0) + (((t - t0) / (t1 - t0)) * v1);
    }

    /// <summary>
    /// Cubic Hermite step from (t1, v1) to (t2, v2), with slopes taken from the outer neighbours; a
    /// slope stays 0 when its neighbour times do not increase, and t is rescaled so t1 maps to 0
    /// and t2 to 1.
    /// </summary>
    public static double cubicInterpolate4Values(double t, double v0, double t0, double v1, double t1, double v2, double t2, double v3, double t3) {
      var m1 = 0.0;
      if (t2 > t0) {
        m1 = (v2 - v0) / (t2 - t0);
      }
      var m2 = 0.0;
      if (t3 > t1) {
        m2 = (v3 - v1) / (t3 - t1);
      }
      t = (t - t1) / (t2 - t1);
      m1 *= (t2 - t1);
      m2 *= (t2 - t1);
      var a = (2d * v1 - 2d * v2 + m1 + m2);
      var b = (-3d * v1 + 3d * v2 - 2d * m1 - m2);
      var c = (m1);
      var d = (v1);
      return a * t * t * t + b * t * t + c * t + d;
    }
  }
}
