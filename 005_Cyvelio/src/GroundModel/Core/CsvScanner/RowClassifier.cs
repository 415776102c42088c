using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Anchor-scan row classifier.
///
/// Finds the LAST numeric-dense row in the file, then finds the first dense row
/// and walks backward from it only while contiguous rows have the signature width
/// and contain no numeric cells. Stops at the first non-matching row above.
///
/// - headerRow      = topmost row of that contiguous all-text block (may be null)
/// - firstDataRow   = first numeric-dense row
/// - anchor         = last numeric-dense row in the entire file
/// </summary>
public static class RowClassifier
{
    /// <summary>
    /// Classifies rows. The caller should pass the tokenised rows in order.
    /// Returns indices relative to the passed rows list.
    /// </summary>
    public static RowClassification Classify(
        IReadOnlyList<IReadOnlyList<string>> rows,
        char decimalSeparator = '.')
    {
        // An empty row list yields header and first data row 0 and an anchor of -1, meaning no
        // dense row was found.
        if (rows.Count == 0)
            return new(0, null, null, 0, -1);

        // 1. Find signature width (dominant width across the last 10 non-empty rows).
        var sample = new List<IReadOnlyList<string>>(capacity: 10);
        for (int i = rows.Count - 1;
             i >= 0 && sample.Count < 10;
             i--)
        {
            if (!IsEffectivelyEmpty(rows[i])) sample.Add(rows[i]);
        }

        // Every row is blank, so no width can be chosen; the first data row points past the end.
        if (sample.Count == 0)
            return new(rows.Count, null, null, rows.Count, -1);

        // Ties between widths are broken by GroupBy's first-seen order, which is the bottom-most
        // row because the sample was gathered from the end.
        int signatureWidth = sample
            .GroupBy(r => r.Count)
            .OrderByDescending(g => g.Count())
            .First()
            .Key;

        // 2. Build per-column numeric mask from the sampled rows of signature width.
        var numericMask = new bool[signatureWidth];
        // A column counts as numeric if any sampled row of that width has a number in it, so a
        // single number is enough to mark it.
        foreach (var row in sample.Where(p => p.Count == signatureWidth))
        {
            for (int i = 0; i < signatureWidth; i++)
            {
                if (!numericMask[i] && IsNumericToken(row[i], decimalSeparator))
                    numericMask[i] = true;
            }
        }

        bool IsDenseRow(IReadOnlyList<string> row) =>
            RowClassifier.IsDenseRow(row, signatureWidth, numericMask, decimalSeparator);

        // 3. Find the last dense row in the entire file - this is the anchor.
        int anchorIndex = -1;
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            if (IsDenseRow(rows[i])) { anchorIndex = i; break; }
        }

        // With no dense row anywhere, the first data row is placed past the end, the same way as
        // for an all-blank file.
        if (anchorIndex < 0)
            return new(rows.Count, null, null, rows.Count, -1);

        // 4. Find the first dense row - it may differ from the anchor.
        int firstDense = anchorIndex;
        // This scan always succeeds by the anchor at the latest, so firstDense stays between 0 and
        // anchorIndex.
        for (int i = 0; i <= anchorIndex; i++)
        {
            if (IsDenseRow(rows[i])) { firstDense = i; break; }
        }

        // 5. Walk backward from firstDense over contiguous all-text rows of signature width (header).
        int? headerRow = null;
        for (int i = firstDense - 1; i >= 0; i--)
        {
            var row = rows[i];
            // A row of another width, or one holding any number, ends the header block. Blank
            // cells don't count as numbers, so an all-blank row of the right width is taken into
            // the header.
            if (row.Count != signatureWidth || !IsRowAllNonNumeric(row, decimalSeparator))
                break;
            headerRow = i;
        }

        // With no header, the header index falls back to the first data row.
        return new(headerRow ?? firstDense, headerRow, null, firstDense, anchorIndex);
    }

    private static bool IsEffectivelyEmpty(IReadOnlyList<string> row)
    {
        if (row.Count == 0) return true;
        foreach (var c in row)
            if (!string.IsNullOrWhiteSpace(c)) return false;
        return true;
    }

    private static bool IsNumericToken(string raw, char decimalSeparator)
    {
        var t = raw.Trim();
        // Invariant parsing runs first, so "1.5" is numeric whatever the separator. With ',' as
        // the separator, "1,234" is read as 1.234.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return true;
        if (decimalSeparator != '.')
        {
            t = t.Replace(decimalSeparator, '.');
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }
        return false;
    }

    private static bool IsRowAllNonNumeric(IReadOnlyList<string> row, char decimalSeparator)
    {
        foreach (var cell in row)
        {
            var t = cell.Trim();
            if (t.Length == 0) continue;
            if (IsNumericToken(t, decimalSeparator)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true if a row matches the expected width, every non-empty cell in a
    /// numeric-mask column is numeric, and at least half of the numeric-mask columns
    /// hold a numeric value.
    /// </summary>
    internal static bool IsDenseRow(
        IReadOnlyList<string> row,
        int signatureWidth,
        bool[] numericMask,
        char decimalSeparator)
    {
        if (row.Count != signatureWidth) return false;
        int maskSum = numericMask.Count(isNumeric => isNumeric);
        int matchingNumericCells = 0;
        for (int i = 0; i < signatureWidth; i++)
        {
            if (!numericMask[i]) continue;
            var raw = row[i].Trim();
            // Blank cells in numeric columns are allowed, but they don't count towards the density
            // threshold.
            if (raw.Length == 0) continue;
            if (!IsNumericToken(raw, decimalSeparator)) return false;
            matchingNumericCells++;
        }
        // If at least half of the numeric-mask columns are numeric, call it dense.
        if (maskSum > 0)
        {
            // Half of the mask rounded up, and at least 1. For example, 5 numeric columns need 3
            // numeric cells and 1 column needs 1.
            int minNumeric = Math.Max(1, (maskSum + 1) / 2);
            if (matchingNumericCells < minNumeric) return false;
        }
        return true;
    }
}
