/*
 * Declares conversion between times and depths at a map position, plus one implementation built on
 * a seabed surface and two constant velocities. SimpleSeabedVelocityModel reads the seabed at x, y
 * from its z source and turns it into a time. It then builds a two-layer interval velocity
 * function on each call and passes each input value through the VelocityFunctionUtils helpers. A
 * position with no seabed value yields nulls for every input.
 */
using System.Linq;
using ArcGIS.Core.Geometry;

public interface VelocityModel
{
    public double?[] timesToDepths(double x, double y, double[] times, SpatialReference sref);
    public double?[] depthsToTimes(double x, double y, double[] depths, SpatialReference sref);
    public double? timeToDepth(double x, double y, double time, SpatialReference sref) // This will also translate
    {
        // Wraps the single value in a one-element array and takes the first result, so
        // implementers only supply the array methods.
        double[] times = { time };
        return this.timesToDepths(x, y, times, sref).First();
    }
    public double? depthToTime(double x, double y, double depth, SpatialReference sref)
    {
        double[] depths = { depth };
        return this.depthsToTimes(x, y, depths, sref).First();
    }
}

public struct VelocityFunction
{
    public double x;
    public double y;
    /// <summary>
    /// Pairs of (time, velocity); each velocity applies from the previous entry's time up to its
    /// own. The conversion helpers divide every time by 2000.
    /// </summary>
    public List<(double, double)> time_velocity_list;
    public VelocityFunction(double x_pos, double y_pos)
    {
        x = x_pos;
        y = y_pos;
        time_velocity_list = new List<(double, double)>();
    }
}

public class SimpleSeabedVelocityModel : VelocityModel
{
    // Represents a model that has velocity at seafloor (or some other level), this will map times in ms and depths in meters
    private IZSource seabed_t;
    /// <summary>
    /// Multiplier that turns the seabed value into milliseconds: 1 when the seabed is already a
    /// time, else 2000 / waterVel. Example: a seabed of 300 with waterVel 1500 becomes 300 * 2000 /
    /// 1500 = 400.
    /// </summary>
    private double seabedToTimeMsScale;
    private double waterVelocity;
    private double groundVelocity;
    public SimpleSeabedVelocityModel(IZSource seabed, bool seabedIsTime, double waterVel, double groundVel) {
        //seabedIsTime: true if seabed is in time, false if in depth

        this.seabedToTimeMsScale = seabedIsTime ? 1 : 2000 / waterVel;
        this.seabed_t = seabed;
        this.waterVelocity = waterVel;
        this.groundVelocity = groundVel;
    }

    public double?[] timesToDepths(double x, double y, double[] times, SpatialReference sref) // This will also translate
    {
        double?[] res = new double?[times.Length];
        double? seabed_time = seabed_t.getZ(x, y, sref);
        // With no seabed value there is no model at this position, so every output stays null.
        if (seabed_time == null)
        {
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = null;
            }
            return res;
        }
#pragma warning disable CS8629 // Nullable value type may be null.
        double? seabed = seabed_time * seabedToTimeMsScale;
#pragma warning restore CS8629 // Nullable value type may be null.
        if (seabed == null)
        {
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = null;
            }
            return res;
        }
        VelocityFunction interval_velocity_function = new VelocityFunction(x, y);
        // Water velocity applies down to the seabed time and ground velocity from there to 100000;
        // later values continue at the last velocity. Example: seabed 400, water 1500, ground 2000
        // and time 600 give 0.2 * 1500 + 0.1 * 2000 = 500.
        interval_velocity_function.time_velocity_list.Add((seabed.Value, this.waterVelocity));
        interval_velocity_function.time_velocity_list.Add((100000, this.groundVelocity));
        for (int i = 0; i < times.Length; i++)
        {
            double time = times[i];
            double depth = VelocityFunctionUtils.depthConvertPoint(interval_velocity_function, time);
            res[i] = depth;
        }
        return res;
    }
    public double?[] depthsToTimes(double x, double y, double[] depths, SpatialReference sref)
    {
        double?[] res = new double?[depths.Length];
        double? seabed_time = seabed_t.getZ(x, y, sref);
        if (seabed_time == null)
        {
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = null;
            }
            return res;
        }
        double? seabed = seabed_time * this.seabedToTimeMsScale;
        if (seabed == null)
        {
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = null;
            }
            return res;
        }
        VelocityFunction interval_velocity_function = new VelocityFunction(x, y);
        interval_velocity_function.time_velocity_list.Add((seabed.Value, this.waterVelocity));
        interval_velocity_function.time_velocity_list.Add((100000, this.groundVelocity));
        for (int i = 0; i < depths.Length; i++)
        {
            double depth = depths[i];
            double time = VelocityFunctionUtils.timeConvertPoint(interval_velocity_function, depth);
            res[i] = time;
        }
        return res;
    }
}
