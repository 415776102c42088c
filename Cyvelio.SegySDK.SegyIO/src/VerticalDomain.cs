namespace Cyvelio.SegySDK.SegyIO;

/// <summary>
/// Defines the domains of measurement possilbe for vertical extent.
/// </summary>
public enum VerticalDomain
{
    /// <summary>
    /// Time domain.
    /// </summary>
    Time = 0,
    /// <summary>
    /// Depth domain.
    /// </summary>
    Depth = 1,
    /// <summary>
    /// Two-way time: the name SegyToZgy uses for the time domain.
    /// </summary>
    TWT = Time
}
