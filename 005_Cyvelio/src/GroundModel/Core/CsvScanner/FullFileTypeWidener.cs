using System.Globalization;
using nietras.SeparatedValues;

namespace Cyvelio.GroundModel.Core.CsvScanner;

internal static class FullFileTypeWidener
{
    /// <summary>
    /// Re-validates the provisionally inferred column types against every row from
    /// ``dataStartLine`` to EOF (not just the sampled prefix) and widens any column
    /// whose value fails to parse as its inferred type to String. Purely widening --
    /// never narrows. Widening is strictly per-column.
    /// </summary>
    public static InferredType[] WidenIfNeeded(
        byte[] bytes,
        char delimiter,
        char decimalSeparator,
        int dataStartLine,
        int colCount,
        InferredType[] inferredTypes,
        NullMarkerSet nulls,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Both arrays are indexed by column, so a mismatch is rejected up front.
        if (inferredTypes.Length != colCount)
            throw new ArgumentException(
                $"inferredTypes.Length ({inferredTypes.Length}) != colCount ({colCount}).");

        // Candidate columns: only non-String columns can need widening. Skip the
        // file entirely if there's nothing to re-check.
        var candidate = new bool[colCount];
        int remaining = 0;
        for (int i = 0; i < colCount; i++)
        {
            candidate[i] = inferredTypes[i] != InferredType.String;
            if (candidate[i]) remaining++;
        }
        // Returns the caller's array itself, not a copy; otherwise the result is a clone and the
        // input stays untouched.
        if (remaining == 0) return inferredTypes;

        var widened = (InferredType[])inferredTypes.Clone();

        // dataStartLine is 1-based; e.g. 2 skips one header row. Values below 1 skip nothing.
        int startIndex = Math.Max(0, dataStartLine - 1);
        progress?.Report(new ScanProgress("Validating types", 0, 0));

        using var reader = nietras.SeparatedValues.Sep
            .Reader(o => o with
            {
                Sep = new nietras.SeparatedValues.Sep(delimiter),
                HasHeader = false,
                Unescape = true,
                DisableColCountCheck = true
            })
            .From(bytes);

        int skippedRows = 0;
        int checkedRows = 0;
        foreach (var row in reader)
        {
            if (skippedRows < startIndex)
            {
                skippedRows++;
                continue;
            }

            // Cancellation is checked every 8192 rows and progress reported every 65536, to keep
            // the per-row cost low.
            if ((checkedRows & 0x1FFF) == 0) // every 8192 rows
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ((checkedRows & 0xFFFF) == 0 && checkedRows > 0)
                    progress?.Report(new ScanProgress("Validating types", checkedRows, 0));
            }

            // Short rows check only the fields present; extra fields beyond colCount are ignored.
            int fieldsInRow = Math.Min(colCount, row.ColCount);
            for (int i = 0; i < fieldsInRow; i++)
            {
                if (!candidate[i]) continue;
                var raw = row[i].ToString();
                // Null markers are tested on the raw, untrimmed text, before normalization.
                if (nulls.IsNull(raw)) continue;
                // Same normalization as CoordinateParse, so types agree with later parsing.
                var normalized = raw.Trim();
                if (decimalSeparator != '.')
                    normalized = normalized.Replace(decimalSeparator, '.');

                // Each value is checked against the column's current type only; a
                // failure widens the column straight to String.
                bool ok = widened[i] switch
                {
                    InferredType.Int32 => int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
                    InferredType.Int64 => long.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
                    InferredType.Double => double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
                    InferredType.Date => TypeInferer.CanParseAsIsoDate(normalized),
                    _ => true
                };
                if (!ok)
                {
                    widened[i] = InferredType.String;
                    candidate[i] = false;
                    // Early exit once no column can widen further, skipping the rest of the file.
                    if (--remaining == 0) return widened; // every candidate already widened to String
                }
            }
            checkedRows++;
        }

        return widened;
    }
}
