namespace Cyvelio.SegySDK.SegyIO;

/// <summary>
/// Defines units of measurement possible within certain vertical domain.
/// </summary>
public enum VerticalUnitOfDomain
{
    /// <summary>
    /// Seconds, valid only within Time domain.
    /// </summary>
    Seconds = 0,
    /// <summary>
    /// Meters, valid only within Depth domain.
    /// </summary>
    Meter = 1,
    /// <summary>
    /// Feet, valid only within Depth domain.
    /// </summary>
    Feet = 2,
    /// <summary>
    /// Feet: the name SegyToZgy uses.
    /// </summary>
    ft = Feet
}
