/*
 * Names the four time-depth conversion directions, each carrying a Description label that gives
 * the source and target units.
 */
using System.ComponentModel;

public enum ConversionType
{
    [Description("Time (ms) To Depth (m)")]
    TimeMsToDepthM,
    [Description("Time (ms) To Depth (ft)")]
    TimeMsToDepthFt,
    [Description("Depth (m) To Time (ms)")]
    DepthMToTimeMs,
    [Description("Depth (ft) To Time (ms)")]
    DepthFtToTimeMs
}
