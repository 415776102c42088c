/*
 * Guesses which header columns hold X, Y and Z by matching lowercased names against key lists:
 * exact names first, then names holding an underscore-bounded key, then plain substrings. With
 * headers id, easting_m, northing_m the underscore pass gives X = 1 and Y = 2.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner;

using System.Collections.Generic;

public static class XYColumnSuggester
{
    private static readonly string[] XKeys = { "lon", "long", "longitude", "x", "easting" };
    private static readonly string[] YKeys = { "lat", "latitude", "y", "northing" };
    private static readonly string[] ZKeys = { "z" };

    public static XYSuggestion Suggest(IReadOnlyList<string> headers)
    {
        int? x = FindByName(headers, XKeys);
        int? y = FindByName(headers, YKeys);
        // Z skips the loose substring pass; only exact or underscore-bounded names count.
        int? z = FindByName(headers, ZKeys, allowLooseSubstring: false);

        // The first two columns are assumed only when neither X nor Y is named and at least two
        // columns exist; if just one of them is found, the other stays null.
        if (x is null && y is null && headers.Count >= 2)
            return new XYSuggestion(0, 1, z);

        return new XYSuggestion(x, y, z);
    }

    private static int? FindByName(
        IReadOnlyList<string> headers,
        string[] keys,
        bool allowLooseSubstring = true)
    {
        // Exact match first.
        for (int i = 0; i < headers.Count; i++)
        {
            var h = headers[i].ToLowerInvariant();
            foreach (var key in keys)
            {
                if (h == key) return i;
            }
        }

        // Then a key bounded by an underscore.
        for (int i = 0; i < headers.Count; i++)
        {
            var h = headers[i].ToLowerInvariant();
            foreach (var key in keys)
            {
                if (h.StartsWith(key + "_") || h.EndsWith("_" + key) || h.Contains("_" + key + "_")) return i;
            }
        }

        if (!allowLooseSubstring) return null;

        // Then loose substring, in priority order (keys[] is already priority-ordered).
        foreach (var key in keys)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                var h = headers[i].ToLowerInvariant();
                if (h.Contains(key)) return i;
            }
        }

        return null;
    }
}
