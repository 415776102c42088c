using System.Text.RegularExpressions;

namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// Field-shape constants and the parse helper for the
/// <c>{Dataset}_Metadata</c> FGDB sibling table, which holds the
/// import-time preamble as typed (Key, Value) rows.
/// </summary>
public static class PreambleTableSchema
{
    /// <summary>
    /// FGDB sibling-table suffix for the metadata table. The dataset name
    /// is derived by stripping this suffix from the metadata table name
    /// (e.g. <c>SomeFile_Metadata</c> -> <c>SomeFile</c>).
    /// </summary>
    public const string TableNameSuffix = "_Metadata";

    /// <summary>Field name for the row key column.</summary>
    public const string KeyFieldName = "Key";

    /// <summary>Field name for the row value column.</summary>
    public const string ValueFieldName = "Value";

    /// <summary>Max length of the Key short-string field.</summary>
    public const int KeyFieldLength = 64;

    /// <summary>Max length of the Value short-string field.</summary>
    public const int ValueFieldLength = 255;

    /// <summary>
    /// Builds the (Key, Value) row set from a parsed preamble matrix.
    /// Value is "" when no value column is given or the row is too short
    /// to hold it. Rows whose key cell is empty are dropped (no anonymous
    /// entries).
    /// </summary>
    public static IReadOnlyList<PreambleEntry> BuildEntries(
        IReadOnlyList<IReadOnlyList<string>> rows,
        int                                  keyColumnIndex,
        int?                                 valueColumnIndex)
    {
        // A null or empty matrix yields a shared empty array, so callers never see null and must
        // not cast the result to a list to append.
        if (rows == null || rows.Count == 0) return Array.Empty<PreambleEntry>();
        // Capacity is the row count, the upper bound, because each row yields at most one entry.
        var entries = new List<PreambleEntry>(rows.Count);
        foreach (var row in rows)
        {
            // A key column beyond the row's end counts as an empty key, so short rows are dropped
            // rather than throwing.
            var key = (keyColumnIndex < row.Count ? row[keyColumnIndex] : "").Trim();
            // Keys are trimmed before the test, so a whitespace-only key cell also drops the row.
            if (key.Length == 0) continue;

            // A value column past the row's end yields "", the same as having no value column at
            // all.
            var value = valueColumnIndex is { } vi
                      ? (vi < row.Count ? row[vi] : "").Trim()
                      : "";
            entries.Add(new PreambleEntry(key, value));
        }
        return entries;
    }

    /// <summary>
    /// Parses preamble rows into KV pairs against the declared separator.
    ///
    /// <para>Each row is turned back into a line: a single-cell row is
    /// taken as the line itself, a multi-cell row is rejoined with
    /// <paramref name="dataDelimiter"/>. A <paramref name="kvSeparator"/>
    /// of <c>\s</c> splits each line at its first run of whitespace;
    /// any other separator is split literally at its first occurrence.
    /// Lines without the separator are skipped.</para>
    ///
    /// <para>A null <paramref name="kvSeparator"/> falls back to the
    /// column-index overload. Returns an empty list when no rows are
    /// given.</para>
    /// </summary>
    public static IReadOnlyList<PreambleEntry> BuildEntries(
        IReadOnlyList<IReadOnlyList<string>> rows,
        char                                 dataDelimiter,
        string                               kvSeparator,
        int                                  keyColumnIndex   = 0,
        int?                                 valueColumnIndex = 1)
    {
        // An empty matrix returns before the null-separator check, so both overloads agree on
        // empty input.
        if (rows == null || rows.Count == 0) return Array.Empty<PreambleEntry>();

        // No KvSeparator -> fixed column shape: key and value come from
        // the given column indices. Rows too short for the value column
        // get Value = "".
        if (kvSeparator == null)
            return BuildEntries(rows, keyColumnIndex, valueColumnIndex);

        var entries = new List<PreambleEntry>(rows.Count);
        // Only the exact two-character text \s switches to whitespace mode; any other
        // regex-looking separator is matched literally below.
        var splitRegex = kvSeparator == @"\s"
            ? new Regex(@"^\s*(\S+)\s+(.+?)\s*$", RegexOptions.Compiled)
            : null;

        foreach (var row in rows)
        {
            // A zero-cell row has nothing to rejoin, and string.Join would only produce an empty
            // line anyway.
            if (row.Count == 0) continue;

            // Reconstruct the original line: a multi-cell row is rejoined
            // with the data delimiter; a single-cell row already carries
            // the whole line.
            var line = row.Count == 1 ? row[0] : string.Join(dataDelimiter, row);
            // Blank lines are skipped before matching so neither split path sees them.
            if (string.IsNullOrWhiteSpace(line)) continue;

            string key, value;
            if (splitRegex is not null)
            {
                // The pattern needs at least one non-space value character, so a key with nothing
                // after it fails to match and the line is skipped.
                var m = splitRegex.Match(line);
                if (!m.Success) continue;
                // Example: "  WELL   A-1 north  " gives key "WELL" and value "A-1 north"; inner
                // spaces in the value survive, outer ones do not.
                key   = m.Groups[1].Value;
                value = m.Groups[2].Value;
            }
            else
            {
                // Ordinal search splits at the first occurrence only, so "a=b=c" gives key "a" and
                // value "b=c".
                var sepIdx = line.IndexOf(kvSeparator, StringComparison.Ordinal);
                if (sepIdx < 0) continue;     // No separator on this line -> skip
                key   = line.Substring(0, sepIdx).Trim();
                // The separator length is skipped, not one character, so multi-character
                // separators such as ":=" work.
                value = line.Substring(sepIdx + kvSeparator.Length).Trim();
            }

            // A line that starts with the separator has an empty key and is dropped, matching the
            // column-index overload.
            if (key.Length == 0) continue;
            entries.Add(new PreambleEntry(key, value));
        }
        return entries;
    }
}
