namespace Cyvelio.GroundModel.Core.SegyScanner;

/// <summary>
/// TWT seconds <-> depth m at constant velocity.
/// </summary>
public static class TimeDepthConverter
{
    /// <summary>
    /// Convert a two-way-time value (seconds) to depth metres.
    /// Formula: depth = twt * velocity_ms / 2
    /// (velocity in m/s, TWT in s, divide by 2 for round trip)
    /// </summary>
    public static double TwtToDepth(double twtSeconds, double velocityMs)
    {
        // Example: 1 s at 2000 m/s gives 1000 m.
        return twtSeconds * velocityMs / 2.0;
    }

    /// <summary>
    /// Convert a depth (metres) to two-way-time (seconds).
    /// Inverse of <see cref="TwtToDepth"/>.
    /// </summary>
    public static double DepthToTwt(double depthMeters, double velocityMs)
    {
        // Velocity zero gives infinity or NaN rather than throwing.
        return 2.0 * depthMeters / velocityMs;
    }
}
