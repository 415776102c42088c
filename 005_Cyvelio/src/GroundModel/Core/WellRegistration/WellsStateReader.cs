using ArcGIS.Core.Data;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using Cyvelio.GroundModel.Core.Services;

namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// Reads the current WellId and per-log WELL values off a Wells FC into a
/// WellsState that WellNameMapper consumes.
/// </summary>
public static class WellsStateReader
{
    /// <summary>
    /// Build a WellsState from the Wells FC at <paramref name="wellsFcPath"/>:
    /// whether a WellId column exists, the set of distinct non-blank WellId
    /// values and the LogName -> WellId dictionary for the per-log WELL valueMap.
    /// Reads WellId from the parent FC and the matching WellId from the
    /// sibling "_Logs" table.
    /// </summary>
    public static WellsState Read(string wellsFcPath)
    {
        // The path must contain at least one separator; with none, LastIndexOf returns -1 and
        // Substring throws.
        var (folder, name) = SplitPath(wellsFcPath);

        using ArcGIS.Core.Data.Geodatabase db =
            new(new FileGeodatabaseConnectionPath(new System.Uri(folder)));

        using FeatureClass fc = db.OpenDataset<FeatureClass>(name);
        // Column lookup is case-blind, but the row read below uses the literal "WellId" name.
        var hasWellId = fc.GetDefinition()
            .GetFields()
            .Any(f => string.Equals(f.Name, "WellId", System.StringComparison.OrdinalIgnoreCase));

        // Ordinal set: IDs differing only in case count as distinct wells.
        var wellIds = new HashSet<string>(System.StringComparer.Ordinal);

        if (hasWellId)
        {
            // A null filter returns every row; passing false asks for non-recycled rows.
            using var cursor = fc.Search((QueryFilter?)null, false);
            while (cursor.MoveNext())
            {
                using var row = cursor.Current;
                // Row is an object-indexer, NOT IDictionary — there is no
                // TryGetValue. Read the declared column then .ToString() it.
                var raw = row["WellId"]?.ToString()?.Trim();
                // Blank or whitespace-only WellId values are dropped, so they never appear in the
                // set.
                if (!string.IsNullOrEmpty(raw))
                    wellIds.Add(raw);
            }
        }

        // Per-log WELL side: query the sibling "_Logs" table. Best-effort
        // — a missing table or column leaves the dictionary empty.
        // OrdinalIgnoreCase: log names are matched case-blind.
        var logWellIds = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // Any failure opening or reading the sibling table leaves an empty or partial map rather
        // than failing the whole read.
        try
        {
            using FeatureClass logs =
                db.OpenDataset<FeatureClass>(name + "_Logs");
            using var lc = logs.Search((QueryFilter?)null, false);
            while (lc.MoveNext())
            {
                using var r = lc.Current;
                var logName = r["LogName"]?.ToString()?.Trim();
                var wellId = r["WellId"]?.ToString()?.Trim();
                // The first row wins for a log name; later duplicates, including case-only
                // variants, are ignored.
                if (!string.IsNullOrEmpty(logName) && !string.IsNullOrEmpty(wellId)
                    && !logWellIds.ContainsKey(logName))
                    logWellIds[logName] = wellId;
            }
        }
        catch
        {
            // Sibling missing or LogName/WellId column drift -> empty map.
        }

        // hasWellId can be true while wellIds is empty when every row is blank.
        return new WellsState(hasWellId, wellIds, logWellIds);
    }

    /// <summary>
    /// "folder" + feature-class leaf name from a full gdb path; handles both
    /// '\' and '/' separators.
    /// </summary>
    private static (string folder, string name) SplitPath(string fcPath)
    {
        // Trailing separators are trimmed first, so "a\\b.gdb\\Wells\\" still yields leaf "Wells".
        var p = fcPath.Replace('/', '\\').TrimEnd('\\');
        int i = p.LastIndexOf('\\');
        return (folder: p.Substring(0, i), name: p.Substring(i + 1));
    }
}
