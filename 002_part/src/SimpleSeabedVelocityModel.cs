/// <summary>
/// Two-layer velocity model: waterVelocity applies above a seabed taken from an IZSource,
/// groundVelocity below it. Each call builds a VelocityFunction at (x, y) holding the seabed time
/// and converts every value with VelocityFunctionUtils; where the seabed is unknown every result is
/// null.
/// </summary>
public class SimpleSeabedVelocityModel : VelocityModel
{
    IZSource seabed_t;
    double seabedToTimeMsScale;
    double waterVelocity;
    double groundVelocity;

    public SimpleSeabedVelocityModel(IZSource seabed, bool seabedIsTime, double waterVel, double groundVel)
    {
        // Seabed z values are scaled by 2000 / waterVel unless already time; e.g. waterVel 1500
        // turns a z of 750 into 1000.
        seabedToTimeMsScale = seabedIsTime ? 1 : 2000 / waterVel;
        seabed_t = seabed;
        waterVelocity = waterVel;
        groundVelocity = groundVel;
    }
    public double?[] timesToDepths(double x, double y, double[] times)
    {
        double?[] result = new double?[times.Length];
        // A null z makes the lifted multiplication null, which triggers the all-null result.
        double? seabedTime = seabed_t.getZ(x, y) * seabedToTimeMsScale;
        if (seabedTime == null)
        {
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = null;
            }
            return result;
        }
        VelocityFunction velocityFunction = new VelocityFunction(x, y);
        // Entries are added in time order: seabed time with waterVelocity, then time 100000 with
        // groundVelocity.
        velocityFunction.time_velocity_list.Add(((double)seabedTime, waterVelocity));
        velocityFunction.time_velocity_list.Add((100000, groundVelocity));
        for (int i = 0; i < times.Length; i++)
        {
            double time = times[i];
            double d = VelocityFunctionUtils.depthConvertPoint(velocityFunction, time);
            result[i] = d;
        }
        return result;
    }

    public double?[] depthsToTimes(double x, double y, double[] depths)
    {
        double?[] result = new double?[depths.Length];
        double? seabedTime = seabed_t.getZ(x, y) * seabedToTimeMsScale;
        if(seabedTime == null)
        {
            for(int i = 0; i < result.Length; i++)
            {
                result[i] = null;
            }
            return result;
        }
        VelocityFunction velocityFunction = new VelocityFunction(x, y);
        velocityFunction.time_velocity_list.Add(((double)seabedTime, waterVelocity));
        velocityFunction.time_velocity_list.Add((100000, groundVelocity));
        for (int i = 0; i < depths.Length; i++)
        {
            double depth = depths[i];
            double time = VelocityFunctionUtils.timeConvertPoint(velocityFunction, depth);
            result[i] = time;
        }
        return result;
    }
}
