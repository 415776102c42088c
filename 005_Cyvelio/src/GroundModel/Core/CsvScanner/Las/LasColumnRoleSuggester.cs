namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

using System.Collections.Generic;

/// <summary>
/// Suggests the column roles of a LAS curve table. A LAS file has no X/Y curves (the well location
/// comes from the ~Well section), so only Z is suggested: the depth index curve.
/// </summary>
public static class LasColumnRoleSuggester
{
    /// <summary>Depth index mnemonics, tried in order, case-insensitive.</summary>
    private static readonly string[] DepthKeys = { "DEPT", "DEPTH", "MD", "TVD", "TVDSS" };

    /// <summary>
    /// The first header naming a depth curve; without one, the first column, which the LAS format
    /// reserves for the index curve. No headers give no suggestion.
    /// </summary>
    public static XYSuggestion Suggest(IReadOnlyList<string> headers)
    {
        foreach (var key in DepthKeys)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                if (string.Equals(headers[i]?.Trim(), key, System.StringComparison.OrdinalIgnoreCase))
                    return new XYSuggestion(null, null, i);
            }
        }

        return new XYSuggestion(null, null, headers.Count > 0 ? 0 : null);
    }
}
