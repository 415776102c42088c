namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Reference point for the ~V ELEVATION value.
/// </summary>
public enum ElevationReference
{
    KellyBushing,
    DrillFloor,
    GroundLevel,
    RotaryTable,
    MeanSeaLevel,
    PermanentDatum,
    Other,
    /// <summary>
    /// Unknown keeps a missing reference apart from Other, so the two are not merged.
    /// </summary>
    Unknown,
    /// <summary>
    /// A file's reference before its elevation mnemonic is classified.
    /// </summary>
    WellNameKeyLookup,
}
