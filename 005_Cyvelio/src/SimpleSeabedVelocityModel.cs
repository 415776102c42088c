/*
 * Converts between two-way time in milliseconds and depth with a two-layer model: water at one
 * velocity down to the seabed, ground at another velocity below it. At each x, y the seabed comes
 * from an IZSource and is scaled to milliseconds by the factor the constructor picks for its unit.
 * It then becomes the breakpoint of a VelocityFunction that VelocityFunctionUtils converts
 * through. initialize must run first so the seabed source can open its data.
 */
using System;
using ArcGIS.Core.Geometry;
using Cyvelio;

public class SimpleSeabedVelocityModel : VelocityModel
{
    IZSource seabed_t;
    double seabedToTimeMsScale;
    double waterVelocity;
    double groundVelocity;

    public SimpleSeabedVelocityModel(IZSource seabed, ZUnit seabedUnit, double waterVel_m_pr_s, double groundVel)
    {
        // Down and back is 2 m of travel per metre of depth, times 1000 ms per second; at 1500
        // m/s, 300 m becomes 400 ms.
        double metresToTwoWayMs = 2000.0 / waterVel_m_pr_s;
        switch (seabedUnit)
        {
            // Time units are only rescaled to ms; depth units first go to metres, then through the
            // water velocity.
            case ZUnit.ms:
                seabedToTimeMsScale = 1;
                break;
            case ZUnit.us:
                seabedToTimeMsScale = 1 / 1000.0;
                break;
            case ZUnit.ns:
                seabedToTimeMsScale = 1 / 1000000.0;
                break;
            case ZUnit.ps:
                seabedToTimeMsScale = 1 / 1000000000.0;
                break;
            case ZUnit.m:
                seabedToTimeMsScale = metresToTwoWayMs;
                break;
            case ZUnit.cm:
                seabedToTimeMsScale = metresToTwoWayMs / 100.0;
                break;
            case ZUnit.mm:
                seabedToTimeMsScale = metresToTwoWayMs / 1000.0;
                break;
            case ZUnit.ft:
                seabedToTimeMsScale = metresToTwoWayMs * Ma.METERS_PER_FOOT;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(seabedUnit), seabedUnit, null);
        }
        this.seabed_t = seabed;
        this.waterVelocity = waterVel_m_pr_s;
        this.groundVelocity = groundVel;
    }

    public void initialize()
    {
        seabed_t.initialize();
    }

    public ProInputItem getSeabedSource()
    {
        return seabed_t.getSource();
    }

    public double depthToTimeInWater(double depth, bool depthInFeet)
    {
        if (depthInFeet)
        {
            // Feet go to metres via Ma.METERS_PER_FOOT before the two-way formula;
            // TimeToDepthInWater undoes it and converts back to feet at the end.
            depth *= Ma.METERS_PER_FOOT;
        }

        return depth * 2000 / waterVelocity;
    }
    
    public double TimeToDepthInWater(double time, bool depthInFeet)
    {
        double depth = (waterVelocity * time) / 2000;
        if (depthInFeet)
        {
            depth /= Ma.METERS_PER_FOOT;
        }
        return depth;
    }

    public double?[] timesToDepths(double x, double y, double[] times, SpatialReference sref, bool depthInFeet)
    {
        double?[] depths = new double?[times.Length];

        double? seabed_t_value = seabed_t.getZ(x, y, sref);
        // A null seabed, as at a point the source has no value for, gives an array of nulls of the
        // input's length.
        double? seabed_m_value = seabed_t_value == null ? null : seabed_t_value * seabedToTimeMsScale;
        if (seabed_m_value == null)
        {
            for (int i = 0; i < depths.Length; ++i)
            {
                depths[i] = null;
            }
            return depths;
        }

        VelocityFunction v = new VelocityFunction(x,y);
        // Water velocity covers 0 up to the seabed time, and ground velocity from there to 100000
        // ms, past which depthConvertPoint keeps the last velocity. With the seabed at 400 ms,
        // water at 1500 m/s and ground at 2000 m/s, 600 ms gives 300 m plus 0.1 s at 2000 m/s, so
        // 500 m.
        v.time_velocity_list.Add(((double) seabed_m_value, waterVelocity));
        v.time_velocity_list.Add((100000, groundVelocity));

        for (int i = 0; i < depths.Length; ++i)
        {
            double time = times[i];
            double depth = VelocityFunctionUtils.depthConvertPoint(v, time);
            if (depthInFeet)
            {
                depth /= Ma.METERS_PER_FOOT;
            }

            depths[i] = depth;
        }
        return depths;
    }

    public double?[] depthsToTimes(double x, double y, double[] depths,
  SpatialReference sref, bool depthInFeet)
    {
        double?[] times = new double?[depths.Length];

        double? seabed_t_value = seabed_t.getZ(x, y, sref);
        double? seabed_m_value = seabed_t_value == null ? null : seabed_t_value * seabedToTimeMsScale;
        if (seabed_m_value == null)
        {
            for (int i = 0; i < depths.Length; ++i)
            {
                times[i] = null;
            }
            return times;
        }

        VelocityFunction v = new VelocityFunction(x,y);
        v.time_velocity_list.Add(((double) seabed_m_value, waterVelocity));
        v.time_velocity_list.Add((100000, groundVelocity));

        for (int i = 0; i < depths.Length; ++i)
        {
            double depth = depths[i];
            if (depthInFeet)
            {
                depth *= Ma.METERS_PER_FOOT;
            }

            // Depths are in metres here after the feet step, and the result is two-way ms.
            double time = VelocityFunctionUtils.timeConvertPoint(v, depth);
            times[i] = time;
        }
        return times;
    }
}
