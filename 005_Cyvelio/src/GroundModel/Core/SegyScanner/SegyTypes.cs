namespace Cyvelio.GroundModel.Core.SegyScanner;

public enum SeismicZDomain
{
    Time,
    Depth,
}

/// <summary>
/// S to PS are time units and M to MM depth units; feet has no member.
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
}
