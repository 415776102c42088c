/*
 * Reads a vertical unit from metadata key/value pairs. Keys that look unit-related are tried
 * first, then any value at all, and the result is undefined when no trimmed value is a known unit
 * word.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner;

using System;
using System.Collections.Generic;

public static class VerticalUnitResolver
{
    private static readonly Dictionary<string, ZUnit> ValueTokens =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["m"] = ZUnit.m,
            ["meter"] = ZUnit.m, ["meters"] = ZUnit.m,
            ["metre"] = ZUnit.m, ["metres"] = ZUnit.m,
            ["ft"] = ZUnit.ft,
            ["foot"] = ZUnit.ft, ["feet"] = ZUnit.ft,
            ["cm"] = ZUnit.cm,
            ["mm"] = ZUnit.mm,
        };

    /// <summary>
    /// Keys match by containment after lowercasing, so "Z_Unit" or "TVD Units" match through
    /// "unit".
    /// </summary>
    private static readonly string[] KeySubstrings =
    {
        "unit", "units", "depth_unit", "z_unit", "vertical", "md_unit", "tvd_unit",
    };

    public static (UnitDimension Dimension, ZUnit UnitZ) Resolve(
        IReadOnlyDictionary<string, string> metadata, bool hasZColumn)
    {
        // The dimension depends only on whether a Z column exists; metadata never changes it.
        var dim = hasZColumn ? UnitDimension.AltitudeMSLm : UnitDimension.DepthMBRT;

        foreach (var (key, value) in metadata)
        {
            if (!KeyMatches(key)) continue;
            // The first matching pair in enumeration order wins, e.g. "units" = " Feet " gives ft.
            if (ValueTokens.TryGetValue(value.Trim(), out var unit))
                return (dim, unit);
        }

        // Fallback: a value that's an unambiguous unit token, regardless of its key.
        foreach (var value in metadata.Values)
        {
            if (ValueTokens.TryGetValue(value.Trim(), out var unit))
                return (dim, unit);
        }

        return (dim, ZUnit.undefined);
    }

    private static bool KeyMatches(string key)
    {
        var lower = key.ToLowerInvariant();
        foreach (var substring in KeySubstrings)
        {
            if (lower.Contains(substring)) return true;
        }
        return false;
    }
}
