namespace Cyvelio.SegySDK.SegyIO;

/// <summary>
/// Provides defined and recognized terms for units of measure, for better consistency.
/// </summary>
public static class UnitConst
{
    public const string ms = "ms";
    public const string us = "us";
    public const string m = "m";
    public const string ft = "ft";
    public const string mps = "m/s";
    public const string ftps = "ft/s";
    public const string dB = "dB";
    public const string Hz = "Hz";
    /// <summary>
    /// The text uses lowercase "db", unlike dB above. Comparisons on exact text treat them as
    /// different units.
    /// </summary>
    public const string dBpOctave = "db/Octave";
    /// <summary>
    /// The text is the singular "Volt", not the constant name.
    /// </summary>
    public const string Volts = "Volt";
    public const string Unitless = "Unitless";
}
