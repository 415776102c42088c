namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Resolves a picked LAS elevation mnemonic to an
/// <see cref="ElevationReference"/> kind value. Matching is
/// case-insensitive after trimming; the generic <c>ELE</c>/<c>ELEV</c>
/// mnemonics map to <see cref="ElevationReference.Unknown"/>, and any
/// unrecognized mnemonic maps to <see cref="ElevationReference.Other"/>.
/// </summary>
public static class LasElevationClassifier
{
    public static ElevationReference Classify(string? mnemonic)
    {
        // Input is trimmed and upper-cased, so null, "" and unrecognised text all end at Other,
        // while " elev " maps to Unknown.
        return (mnemonic ?? "").Trim().ToUpperInvariant() switch
        {
            "EKB" or "KBE" or "KB" => ElevationReference.KellyBushing,
            "EDF" or "DFD" or "DF" => ElevationReference.DrillFloor,
            "EGL" or "GLE" or "GL" => ElevationReference.GroundLevel,
            "RT"                   => ElevationReference.RotaryTable,
            "MSL" or "SL"          => ElevationReference.MeanSeaLevel,
            "APD" or "PDAT"        => ElevationReference.PermanentDatum,
            "ELE" or "ELEV"        => ElevationReference.Unknown,
            _                      => ElevationReference.Other,
        };
    }
}
