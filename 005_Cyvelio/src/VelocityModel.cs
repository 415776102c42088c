/// <summary>
/// Time/depth conversion at one XY location. A null result entry means that value could not be
/// converted.
/// </summary>
public interface VelocityModel
{
    /// <summary>
    /// Presumably called before any conversion; implementations decide what it loads.
    /// </summary>
    public void initialize();

    /// <summary>
    /// Convert an array of TWTs (in seconds) to depths using either velocity model or height surface.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="times">List of TWTs (in seconds) to convert to depths.</param>
    /// <param name="sref">The spatial reference of input coordinates (must be same as VM lookup raster).</param>
    /// <param name="depthInFeet">Should TWTs be converted to depths in feet?</param>
    public Double?[] timesToDepths(Double x, Double y, Double[] times, 
                                   ArcGIS.Core.Geometry.SpatialReference sref, Boolean depthInFeet);

    /// <summary>
    /// Convert an array of depths to TWT (in seconds) using either velocity model or height surface.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="depths">List of TVDss (depths) to convert to TWTs (in seconds).</param>
    /// <param name="sref">The spatial reference of input coordinates (must be same as VM lookup raster).</param>
    /// <param name="depthInFeet">Should depths be converted to TWTs using a conversion from feet?</param>
    public Double?[] depthsToTimes(Double x, Double y, Double[] depths, 
                                   ArcGIS.Core.Geometry.SpatialReference sref, Boolean depthInFeet);

    /// <summary>
    /// Convert depth to TWT (in seconds) according to the water seismic velocity or 1500m/s if not defined.
    /// </summary>
    /// <param name="depth">Depth (TVDss), in meters or feet.</param>
    /// <param name="depthInFeet">Should the value be interpreted as depth in feet?</param>
    /// <returns>TWT (in seconds).</returns>

    public Double depthToTimeInWater(Double depth, Boolean depthInFeet);

    /// <summary>
    /// Convert TWT (in seconds) to depth according to the water seismic velocity or 1500m/s if not defined.
    /// </summary>
    /// <param name="time">Time (in seconds).</param>
    /// <param name="depthInFeet">Should the value returned as depth in feet?</param>
    /// <returns>Depth (TVDss), in meters or feet.</returns>

    public Double TimeToDepthInWater(Double time, Boolean depthInFeet);
    /// <summary>
    /// May return null when no seabed source is set.
    /// </summary>
    public Cyvelio.ProInputItem? getSeabedSource();
    
    /// <summary>
    /// Convert TWT (in seconds) to depth using either velocity model or height surface.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="time">TWT (in seconds) to convert to a depth.</param>
    /// <param name="sref">The spatial reference of input coordinates (must be same as VM lookup raster).</param>
    /// <param name="depthInFeet">Should the TWT be converted to a depth in feet?</param>
    public Double? timeToDepth(Double x, Double y, Double time, 
                               ArcGIS.Core.Geometry.SpatialReference sref, Boolean depthInFeet) 
    {
        // Single-value wrapper over the array form; the result is the first entry, which may be
        // null.
        Double[] times = [time];
        Double?[] depths = timesToDepths(x, y, times, sref, depthInFeet);
        return depths.First();
    }


    /// <summary>
    /// Convert depth to TWT (in seconds) using either velocity model or height surface.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="depth">TVDss (depth) to convert to TWT (in seconds).</param>
    /// <param name="sref">The spatial reference of input coordinates (must be same as VM lookup raster).</param>
    /// <param name="depthInFeet">Should depths be converted from feet?</param>
    public Double? depthToTime(Double x, Double y, Double depth, 
                           ArcGIS.Core.Geometry.SpatialReference sref, Boolean depthInFeet)
    {
        // Wraps the array conversion and returns its first entry, so it has the same null rules.
        Double[] depths = [depth];
        Double?[] times = depthsToTimes(x, y, depths, sref, depthInFeet);
        return times.First();
    }
}

/// <summary>
/// Velocity profile at one XY position, held as pairs added in time order by callers.
/// </summary>
public struct VelocityFunction
{
    public Double x;
    public Double y;
    public List<(Double, Double)> time_velocity_list;

    public VelocityFunction(Double x_pos, Double y_pos)
    {
        x = x_pos;
        y = y_pos;
        // Starts empty; the struct's default value leaves the list null instead.
        time_velocity_list = new List<(Double, Double)>();
    }

}
