namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Candidate mnemonic lists for horizontal-location X/Y autodetection on
/// LAS imports. The candidate mnemonic found in the
/// <c>~Well Information Section</c> supplies the coordinate value.
/// </summary>
public static class LasLocationMnemonics
{
    /// <summary>
    /// Candidate mnemonics for the X axis, including longitude and the
    /// bare-word <c>Easting</c>/<c>X</c> forms. Tried in order,
    /// case-insensitive.
    /// </summary>
    public static readonly string[] DefaultXCandidates =
        ["LONG", "LON", "LONGITUDE", "X", "XCOORD", "EASTING"];

    /// <summary>
    /// Candidate mnemonics for the Y axis, including latitude and the
    /// bare-word <c>Northing</c>/<c>Y</c> forms. Tried in order,
    /// case-insensitive.
    /// </summary>
    public static readonly string[] DefaultYCandidates =
        ["LATI", "LAT", "LATITUDE", "Y", "YCOORD", "NORTHING"];

    /// <summary>
    /// Returns the first candidate present in
    /// <paramref name="wellMnemonics"/> (case-insensitive key match),
    /// as the stored key and its value, or <c>null</c> when none is
    /// present.
    /// </summary>
    public static (string Mnemonic, string Value)? Resolve(
        IReadOnlyDictionary<string, string> wellMnemonics,
        IEnumerable<string> candidates)
    {
        // Candidate order wins over dictionary order: with both LON and X present, LON is
        // returned.
        foreach (var candidate in candidates)
        {
            // The scan is linear over the keys for each candidate so that it can match
            // case-insensitively whatever comparer the dictionary uses.
            var key = wellMnemonics.Keys.FirstOrDefault(
                k => string.Equals(k, candidate, StringComparison.OrdinalIgnoreCase));
            // The stored key, not the candidate, is returned, so the caller can look it up again
            // with the dictionary's own spelling.
            if (key is not null)
                return (key, wellMnemonics[key]);
        }
        return null;
    }
}
