using System.ComponentModel;

/// <summary>
/// Time or depth domain for seabed data, with its unit.
/// </summary>
public enum SeabedDataDomainAndUnit
{
    [Description("Time (ms)")]
    TimeMilliSecond,
    [Description("Depth (m)")]
    DepthMeter
}
