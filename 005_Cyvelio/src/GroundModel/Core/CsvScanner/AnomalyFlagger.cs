using System.Globalization;

namespace Cyvelio.GroundModel.Core.CsvScanner;

// Flags values that fail a strict parse into their column's inferred type, each as an anomaly
// with a suggested Null action. Values recognised as null markers are left alone.
public static class AnomalyFlagger
{
    public static IReadOnlyList<Anomaly> Flag(
        IReadOnlyList<IReadOnlyList<string>> rows,
        IReadOnlyList<InferredType> columnTypes,
        NullMarkerSet nulls,
        int dataStartLine,
        // Original on disk 1-based line numbers of the rows passed in. When supplied, an anomaly
        // carries its original line so the resolutions recorded against it line up with the same
        // rows the writer filters. Null falls back to the dense dataStartLine + index.
        IReadOnlyList<int>? fileLineNumbers = null,
        // The decimal separator in use. Defaults to '.'; when another separator is supplied a
        // value is normalised to '.' before the parse.
        char decimalSeparator = '.',
        CancellationToken cancellationToken = default,
        // Reports progress every 65536 rows.
        IProgress<ScanProgress>? progress = null)
    {
        var anomalies = new List<Anomaly>();
        for (int i = 0; i < rows.Count; i++)
        {
            // Cancellation is checked every 8192 rows and progress every 65536, skipping row 0, to
            // keep the per-row cost low.
            if ((i & 8191) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ((i & 0xFFFF) == 0 && i > 0)
                    progress?.Report(new ScanProgress("Flagging anomalies", i, rows.Count));
            }
            var row = rows[i];
            // Cells beyond the known column types are never checked, and short rows just flag
            // fewer cells.
            for (int c = 0; c < row.Count && c < columnTypes.Count; c++)
            {
                var v = row[c];
                // Null markers are tested on the raw value, before trimming or separator
                // normalisation.
                if (nulls.IsNull(v)) continue;
                var trimmed = v.Trim();
                // With ',' as separator, "3,5" becomes "3.5" and parses as Double; for an integer
                // column, "1,000" becomes "1.000" and is flagged.
                if (decimalSeparator != '.') trimmed = trimmed.Replace(decimalSeparator, '.');
                if (!Parses(trimmed, columnTypes[c]))
                    anomalies.Add(new Anomaly(fileLineNumbers is not null && i < fileLineNumbers.Count ? fileLineNumbers[i] : dataStartLine + i, c, v,
                        FlagReason.TypeMismatch, AnomalyAction.Null));
            }
        }
        return anomalies;
    }

    private static bool Parses(string v, InferredType type) => type switch
    {
        InferredType.Int32 => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
        InferredType.Int64 => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
        InferredType.Double => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
        InferredType.Date => TypeInferer.CanParseAsIsoDate(v),
        InferredType.String => true,
        _ => true,
    };
}
