using System;
using System.Collections.Generic;
using System.Threading;
using nietras.SeparatedValues;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Thin wrapper over nietras.SeparatedValues that loads a CSV byte buffer into a
/// List&lt;IReadOnlyList&lt;string&gt;&gt; compatible with the scanner STG expectations
/// (<c>fields.Count</c>, <c>fields[j].Trim()</c>).
/// </summary>
public static class SepCsvReader
{
    /// <summary>
    /// Reads the entire CSV from <paramref name="bytes"/> and materialises each
    /// row as a <c>string[]</c> indexed by column position (header row at index
    /// 0 when present; consumer skips it). Field strings are heap-allocated
    /// managed copies — independent of the original byte buffer's lifetime.
    /// </summary>
    /// <param name="bytes">UTF-8 CSV byte buffer (entire file in memory).</param>
    /// <param name="delimiter">Single-char separator (e.g. <c>,</c> or <c>;</c>).</param>
    /// <param name="quote">Single-char quote (e.g. <c>"</c>). Not used by the
    /// reader configuration.</param>
    /// <param name="cancellationToken">Aborts mid-parse; checked every 8 K rows.</param>
    /// <param name="progress">Reports the number of rows read, every 64 K rows.</param>
    public static List<IReadOnlyList<string>> ReadAllAsListOfLists(
        byte[] bytes,
        char delimiter,
        char quote,
        CancellationToken cancellationToken,
        IProgress<ScanProgress>? progress)
    {
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));

        // Rows stay in file order, header included; an empty buffer yields an empty list rather
        // than an error.
        var result = new List<IReadOnlyList<string>>();
        if (bytes.Length == 0)
        {
            return result;
        }

        // Quote is not configured on the reader; the parameter is kept in the
        // public signature only.
        _ = quote;
        using var reader = Sep.Reader(o => o with
        {
            Sep = new Sep(delimiter),
            // Scanner STG parser uses positional `fields[col]` lookups against
            // the original column index — we must keep the header row at index
            // 0 so the column positions stay aligned.
            HasHeader = false,
            Unescape = true,
            // Jagged CSVs (variable column count per row) are allowed.
            DisableColCountCheck = true,
            // Pool-per-column ToString avoids per-row allocations.
            CreateToString = SepToString.PoolPerCol(32, 64, 4096),
        }).From(bytes);

        // Counts rows read so far; it also drives the cancellation and progress cadence below.
        int chunk = 0;
        // An initial zero report lets the consumer show the stage before the first row is parsed.
        progress?.Report(new ScanProgress("Tokenising", 0, 0));

        foreach (var row in reader)
        {
            // Materialise the row eagerly into a managed string[] — the
            // SepReader's spans are zero-copy views into a pooled char
            // buffer that gets recycled on MoveNext, so transient reads
            // would reference freed memory on the second iteration.
            int nCol = row.ColCount;
            // Each row keeps its own column count, so a short row gives a shorter array and
            // callers must check Count before indexing.
            var arr = new string[nCol];
            for (int i = 0; i < nCol; i++)
            {
                arr[i] = row[i].ToString();
            }
            result.Add(arr);

            chunk++;
            // 8191 is 2^13 - 1, so the mask is zero every 8,192 rows; cancellation is only seen at
            // those points, so up to 8,191 rows may be parsed after a cancel.
            if ((chunk & 8191) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Nested inside the 8K check because 65,536 is a multiple of 8,192; for example,
                // row 65,536 passes both masks and reports 65536.
                if ((chunk & 65535) == 0)
                {
                    progress?.Report(new ScanProgress(
                        "Tokenising",
                        chunk,
                        0));
                }
            }
        }

        // No final progress report is made, so a count not on a 64K boundary is never reported.
        return result;
    }
}
