namespace Cyvelio.GroundModel.Core.SegyScanner;

public enum SeismicZDomain
{
    Time,
    Depth,
    TIME = Time,
    DEPTH = Depth,
}

/// <summary>
/// S to PS and kiloseconds are time units; M to MM, kilometres, feet and kilofeet depth units.
/// </summary>
public enum VerticalUnit
{
    S,
    MS,
    US,
    NS,
    PS,
    M,
    CM,
    MM,
    // The scanner viewer's units: the longer names, and the units the short names lack.
    Kiloseconds,
    Frames,
    Kilometers,
    Feet,
    Kilofeet,
    Seconds = S,
    Milliseconds = MS,
    Microseconds = US,
    Meters = M,
    SECONDS = S,
    MILLISECONDS = MS,
    METER = M,
    // Two-way time: CDP in seconds, CDPMS in milliseconds.
    CDP = S,
    CDPMS = MS,
}
