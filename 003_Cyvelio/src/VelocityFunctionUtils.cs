using System.Linq;

public class VelocityFunctionUtils
{
    /// <summary>
    /// Integrates the interval velocities over one-way seconds. Example: water at 1500 m/s to 200
    /// ms and ground at 2000 m/s, with time 300 ms, gives 0.1·1500 + 0.05·2000 = 250 m.
    /// </summary>
    public static double depthConvertPoint(VelocityFunction int_vel, double time)
    {
        // Both the model times and the input are divided by 2000, turning two-way ms into one-way
        // seconds, so velocity·time gives depth.
        time = time / 2000; // ms to s


        double current_time = 0;
        double current_velocity = 0;
        double new_depth = 0;

        for (int idx = 0; idx < int_vel.time_velocity_list.Count() && current_time < time; idx++)
        {  // Make sure we are not outside of the time range of the model
            double t = int_vel.time_velocity_list[idx].Item1 / 2000; //ms to s
            double v = int_vel.time_velocity_list[idx].Item2;

            double t_diff;
            if (t > time)
            {  //If next time is outside of our time range, end when reached our desired ms point
                t_diff = time - current_time;
            }
            else
            {  //If next time is not outside range, continue to next point and depth
                t_diff = t - current_time;
            }
            double new_v = t_diff * v;
            new_depth = new_depth + new_v;
            current_time = t;
            current_velocity = v;
        }
        //and remember if we are outside of our time range to continue with the last velocity in depth
        if (current_time < time)
        {
            double t_diff = time - current_time;
            double adder = t_diff * current_velocity;
            new_depth = new_depth + adder;
        }
        return new_depth;
    }

    /// <summary>
    /// The inverse of depthConvertPoint. It walks the layers until one reaches the depth, then
    /// interpolates time linearly within that layer. The result is two-way ms.
    /// </summary>
    public static double timeConvertPoint(VelocityFunction int_vel, double depth)
    {
        double current_depth = 0;
        double current_velocity;
        double new_time = 0;
        double return_time = 0;
        double v = 0;
        for (int idx = 0; idx < int_vel.time_velocity_list.Count() && current_depth < depth; idx++)
        { // Make sure we are not outside of the time range of the model
            double t = int_vel.time_velocity_list[idx].Item1 / 2000; //ms to s
            v = int_vel.time_velocity_list[idx].Item2;
            double this_depth_diff = (t - new_time) * v;
            double new_depth = current_depth + this_depth_diff;

            if (current_depth + this_depth_diff >= depth) // if the interpolation (or extrapolation) is inside our our time range
            {
                return_time = Cyvelio.Ma.linearInterpolate2Values(depth - current_depth, new_time, 0, t, this_depth_diff);
            }
            current_depth = new_depth;
            new_time = t;
            current_velocity = v;
        }
        if (current_depth < depth)
        { //Extrapolating outside of our time range of model
            // Beyond the last layer, the remaining depth is extrapolated with the last velocity.
            // An empty list leaves v at 0, so any positive depth divides by zero.
            double v_diff = ((depth - current_depth) / v);
            return_time = new_time = new_time + v_diff;
        }
        return return_time * 2000;
    }



    /// <summary>
    /// A time of 0 divides by zero.
    /// </summary>
    public static double averageVelocityFromTime(VelocityFunction interval_velocity_function, double time)
    { // Average between 0 and the time t (in ms)
        double depth = VelocityFunctionUtils.depthConvertPoint(interval_velocity_function, time); // Get the depth
        time = time / 2000; // ms to s
        return depth / time; //Average velocity
    }
    public static double averageVelocityFromDepth(VelocityFunction interval_velocity_function, double depth)
    { // Average between 0 and the depth d (in m)
        double time = VelocityFunctionUtils.timeConvertPoint(interval_velocity_function, depth); // Get the time
        time = time / 2000; // ms to s
        return depth / time; //Average velocity
    }

    /// <summary>
    /// Returns the velocity of the first layer whose bottom time exceeds the input; if none does,
    /// it returns the last layer's velocity. current_time follows the previous layer's bottom
    /// time, so a time of 0 gets the first layer.
    /// </summary>
    public static double intervalVelocityFromTime(VelocityFunction int_vel, double time)
    {
        time = time / 2000; // ms to s

        double current_time = 0;
        double current_velocity = 0;

        for (int idx = 0; idx < int_vel.time_velocity_list.Count(); idx++)
        {
            double t = int_vel.time_velocity_list[idx].Item1 / 2000; //ms to s
            current_velocity = int_vel.time_velocity_list[idx].Item2;
            if (t > time && current_time <= time) // When current time either pass or is equal to the input time
            {
                return current_velocity;
            }
            current_time = t;
        }
        return current_velocity;
    }
    public static double intervalVelocityFromDepth(VelocityFunction interval_velocity_function, double depth)
    {
        double time = VelocityFunctionUtils.timeConvertPoint(interval_velocity_function, depth);
        return VelocityFunctionUtils.intervalVelocityFromTime(interval_velocity_function, time);
    }
}
