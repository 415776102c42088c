namespace Cyvelio.GroundModel.Core.CsvScanner;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

public static class TypeInferer
{
    private static readonly string[] IsoFormats =
    {
        "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.f",
        "yyyy-MM-ddTHH:mm:ss.ff",
        "yyyy-MM-ddTHH:mm:ss.fff",
    };

    internal static bool CanParseAsIsoDate(string trimmedValue) =>
        DateTime.TryParseExact(
            trimmedValue,
            IsoFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out _);

    /// <summary>
    /// Infers a single column type (not per-value) per a loose hierarchy:
    /// Int32 → Int64 → Double → Date → String. A column only counts as a certain
    /// type if every non-null value parses as that type; otherwise falls through.
    /// </summary>
    public static InferredType Infer(
        IEnumerable<string> values,
        NullMarkerSet nulls,
        CancellationToken cancellationToken = default)
    {
        bool sawAnyValue = false;
        bool canBeInt32 = true, canBeInt64 = true, canBeDouble = true, canBeDate = true;
        int valueCheckCount = 0;

        foreach (var raw in values)
        {
            // Cancellation is checked once every 8192 values to keep the per-value cost low.
            if ((++valueCheckCount & 0x1FFF) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            // Null markers are skipped before trimming, so they neither count as values nor rule
            // out any type.
            if (nulls.IsNull(raw)) continue;
            sawAnyValue = true;
            var v = raw.Trim();

            // Each flag only ever goes from true to false; once a value fails a type, later values
            // cannot restore it.
            if (canBeInt32 && !int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                canBeInt32 = false;
            if (canBeInt64 && !long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                canBeInt64 = false;
            // NumberStyles.Float accepts exponents, so "1e3" keeps the column Double while failing
            // both integer checks.
            if (canBeDouble && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                canBeDouble = false;
            if (canBeDate && !CanParseAsIsoDate(v))
                canBeDate = false;

            // Short-circuit: nothing left in the hierarchy that this column could be.
            if (!canBeInt32 && !canBeInt64 && !canBeDouble && !canBeDate)
                return InferredType.String;
        }

        // A column that is empty or all null markers is reported as String.
        if (!sawAnyValue) return InferredType.String;
        // The checks run narrowest first, so "42" and "7" give Int32, and adding "3000000000"
        // gives Int64.
        if (canBeInt32) return InferredType.Int32;
        if (canBeInt64) return InferredType.Int64;
        if (canBeDouble) return InferredType.Double;
        if (canBeDate) return InferredType.Date;
        return InferredType.String;
    }
}
