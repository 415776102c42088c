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
    Depth = 1
}
