/*
 * Names the vertical domain of depth data and its unit: time in milliseconds, depth in metres, or
 * depth in feet.
 */
using System.ComponentModel;

public enum DepthDataDomainAndUnit
{
    [Description("Time (ms)")]
    TimeMilliSecond,
    [Description("Depth (m)")]
    DepthMeter,
    [Description("Depth (ft)")]
    DepthFeet
}
