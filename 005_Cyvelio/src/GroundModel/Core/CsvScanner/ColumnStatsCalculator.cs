using System.Globalization;

namespace Cyvelio.GroundModel.Core.CsvScanner;

public static class ColumnStatsCalculator
{
    /// <summary>
    /// Computes stats for one column. Null-sentinels are excluded from every aggregate.
    /// Numeric aggregates are computed only for columns already typed Int32/Int64/Double;
    /// for Bool/Date/String the Min/Max/Mean are null and only the counts apply.
    /// </summary>
    public static ColumnStats Compute(IEnumerable<string?> values, InferredType type, NullMarkerSet nulls)
    {
        var all = values.ToList();
        var nonNull = all.Where(v => !nulls.IsNull(v)).ToList();

        int nullCount = all.Count - nonNull.Count;
        // Distinct counting is ordinal and untrimmed, so "5" and " 5" count as two values.
        int distinct = nonNull.Distinct().Count();

        double? min = null, max = null, mean = null;

        if (type is InferredType.Int32 or InferredType.Int64 or InferredType.Double)
        {
            // Parsed invariantly with '.' only; a value that fails to parse is silently dropped,
            // so Min/Max/Mean cover fewer values than nonNull holds.
            var numericValues = nonNull
                .Select(s => double.TryParse(s!.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : (double?)null)
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .ToList();

            // All-null or all-unparseable numeric columns keep Min/Max/Mean null rather than
            // failing on an empty sequence.
            if (numericValues.Count > 0)
            {
                min = numericValues.Min();
                max = numericValues.Max();
                mean = numericValues.Average();
            }
        }

        return new ColumnStats(min, max, mean, nullCount, distinct);
    }
}
