using System;
using System.Linq;
using ArcGIS.Core.Geometry;
using Cyvelio;


public class VelocityFunctionUtils
{
    /*velocity function for calculating true depths of points in time*/
    public static double depthConvertPoint(VelocityFunction int_vel, double time)
    {
        // Converts to one-way seconds, so that seconds times m/s gives metres.
        time /= 2000; //for depth there is half way from source to depth and back to the sensor instrument
        double t = 0;
        double lastVal = 0;
        double depth = 0;
        for (int i = 0; i < int_vel.time_velocity_list.Count() && t < time; i++)
        {
            double tp = int_vel.time_velocity_list[i].Item1 / 2000;
            double velocity = int_vel.time_velocity_list[i].Item2;
            // The last interval that is reached gets clipped at the requested time.
            double td = (tp < time) ? tp - t : time - t;
            double depthSection = td * velocity;
            depth = depth + depthSection;
            t = tp;
            lastVal = velocity;
        }
        // If the last definedTime is not all the way to the requested time
        // add the rest with last velocity
        if (t < time)
        {
            double depthSection = (time - t) * lastVal;
            depth += depthSection;
        }
        return depth;
    }

    /// <summary>
    /// Inverse of depthConvertPoint. It returns two-way milliseconds.
    /// </summary>
    public static double timeConvertPoint(VelocityFunction int_vel, double depth)
    {
        double d = 0;     // accumulated depth
        double lastD = 0; // definedTime
        double lastV = 0; // velocity

        double dp = 0;    // calculated time - return value

        for (int i = 0; i < int_vel.time_velocity_list.Count() && d < depth; i++)
        {
            double dt = int_vel.time_velocity_list[i].Item1 / 2000.0; // definedTime (und back) to dept
            double velocity = int_vel.time_velocity_list[i].Item2; // the velocity
            double depthSection = (dt - lastD) * velocity;
            double newD = d + depthSection;
            // Interpolates the one-way time inside the interval that contains the target depth.
            if (d + depthSection >= depth)
                dp = Ma.linearInterpolate2Values(depth - d, lastD, 0, dt, depthSection);
            d = newD;
            lastD = dt;
            lastV = velocity;
        }
        // If the last definedTime is not all the way to the requested depth
        // add the rest with last velocity
        if (d < depth)
        {
            double ds = depth - d;
            double v = ds / lastV;
            dp = lastD += v;
        }

        return dp * 2000;
    }

    /// <summary>
    /// Average velocity is depth over one-way time. A time of 0 divides by zero.
    /// </summary>
    public static double averageVelocityFromTime(VelocityFunction interval_velocity_function, double time)
    {
        double dp = depthConvertPoint(interval_velocity_function, time);
        double time2 = time / 2000; // time(depth) goes down and up for average calculation
        return dp / time2;
    }

    public static double averageVelocityFromDepth(VelocityFunction interval_velocity_function, double depth)
    {
        double time = timeConvertPoint(interval_velocity_function, depth) / 2000; // time goes down and up for average calculation
        return depth / time;
    }

    /// <summary>
    /// Returns the velocity of the first entry whose time lies beyond the requested time. Otherwise
    /// it returns the last entry's velocity, or 0 when the list is empty.
    /// </summary>
    public static double intervalVelocityFromTime(VelocityFunction int_vel, double time)
    {
        time /= 2000;
        double t = 0;
        double velocity = 0;
        for (int i = 0; i < int_vel.time_velocity_list.Count(); i++)
        {
            double tp = int_vel.time_velocity_list[i].Item1 / 2000;
            velocity = int_vel.time_velocity_list[i].Item2;
            if (tp > time && t <= time)
            {
                return velocity;
            }
            t = tp;
        }

        return velocity;
    }

    public static double intervalVelocityFromDepth(VelocityFunction interval_velocity_function, double depth)
    {

        double time = timeConvertPoint(interval_velocity_function, depth);
        return intervalVelocityFromTime(interval_velocity_function, time);
    }
}
