/*
 * Tokenises the whole byte buffer once, keeping the first headCount rows in a list and the last
 * tailCount rows after them in a ring buffer, each tagged with its 1-based row number. Only the
 * head rows go to RowClassifier, whose header index supplies the column names; without one, names
 * are generated as Col1, Col2 and so on. Column types are then inferred from the head and tail
 * rows starting at the first data index and handed to FullFileTypeWidener for a second pass over
 * the bytes. The sample rows, their row numbers and the classification all travel into the
 * returned ScanResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cyvelio.GroundModel.Core.CsvScanner.Las;
using nietras.SeparatedValues;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Sampled-scan (head + tail) tokeniser, classifier and type inferer.
///
/// Reads the head `H` rows and the last `T` rows, classifies the head rows,
/// infers per-column types from the combined sample's data rows, then defers to
/// FullFileTypeWidener to scan the file from the first data row for type widening.
///
/// The result is marked as sampled.
/// </summary>
internal static class SampledScanRunner
{
    /// <summary>
    /// Runs a sampled scan: head `H` rows + tail `T` rows, classify, infer, widen via
    /// FullFileTypeWidener (full-file pass), and return a sampled ScanResult.
    /// </summary>
    internal static ScanResult Run(
        byte[] bytes,
        Encoding encoding,
        char delimiter,
        char quote,
        char decimalSeparator,
        ScanOptions opts,
        int headCount,
        int tailCount,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (bytes == null) throw new ArgumentNullException(nameof(bytes));
        if (headCount < 0) throw new ArgumentOutOfRangeException(nameof(headCount));
        if (tailCount < 0) throw new ArgumentOutOfRangeException(nameof(tailCount));

        // A token cancelled before the call throws here, before any tokenising is done.
        cancellationToken.ThrowIfCancellationRequested();

        if (progress != null)
            progress.Report(new ScanProgress("Tokenising (sampled)", 0, 0));

        // Tokenise head + tail via SepReader. We need to track row indices as we go.
        // Strategy: read all rows, but only keep the first `headCount` and last `tailCount`.
        var headRows = new List<IReadOnlyList<string>>(headCount);
        // Runs in step with headRows, so entry k holds the 1-based file row number of headRows[k].
        var headRowIndices = new List<int>(headCount);

        // Tail ring buffer.
        var tailBuffer = tailCount > 0
            ? new IReadOnlyList<string>[tailCount]
            : Array.Empty<IReadOnlyList<string>>();
        var tailBufferIndices = tailCount > 0 ? new int[tailCount] : Array.Empty<int>();
        // tailHead is the next slot to overwrite; once the buffer is full it also marks the oldest
        // row kept.
        int tailHead = 0;
        int tailCollected = 0;
        int rowIdx = 0;

        // An empty buffer skips the reader, so every count stays zero and the result has no
        // columns and no rows.
        if (bytes.Length > 0)
        {
            // HasHeader is false so the first line comes back as an ordinary row and the
            // classifier decides what is a header; the column count check is off because preamble
            // lines and data rows may differ in width.
            var sepReaderOptions = Sep.Reader(o => o with
            {
                Sep = new nietras.SeparatedValues.Sep(delimiter),
                HasHeader = false,
                Unescape = true,
                DisableColCountCheck = true,
                CreateToString = SepToString.PoolPerCol(32, 64, 4 * 1024),
            });

            using var reader = sepReaderOptions.From(new StreamReader(new MemoryStream(bytes), encoding));

            foreach (var row in reader)
            {
                int colCount = row.ColCount;
                // The cells are copied into a new string array so that kept rows stay valid after
                // the reader moves on to the next row.
                var fields = new string[colCount];
                for (int j = 0; j < colCount; j++)
                    fields[j] = row[j].ToString();

                // Incremented before use, so row numbers start at 1; after the loop rowIdx holds
                // the total number of rows read.
                rowIdx++;
                int currentRow = rowIdx;

                // Head: collect first `headCount` rows.
                if (headRows.Count < headCount)
                {
                    headRows.Add(fields);
                    headRowIndices.Add(currentRow);
                }
                // Tail: ring-buffer last `tailCount` rows.
                else if (tailCount > 0)
                {
                    // Tail rows are only taken once the head is full, so the head and tail never
                    // share a row.
                    tailBuffer[tailHead] = fields;
                    tailBufferIndices[tailHead] = currentRow;
                    tailHead = (tailHead + 1) % tailCount;
                    if (tailCollected < tailCount) tailCollected++;
                }

                // Masks with 8191 and 65535 are true every 8192 and every 65536 rows, which keeps
                // cancellation checks and progress reports off most rows.
                if ((rowIdx & 8191) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if ((rowIdx & 65535) == 0 && progress != null)
                        progress.Report(new ScanProgress("Tokenising (sampled)", rowIdx, 0));
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Flatten tail ring buffer in order.
        var tailCollectedList = new List<IReadOnlyList<string>>(tailCollected);
        var tailCollectedIndices = new List<int>(tailCollected);
        if (tailCollected > 0)
        {
            // A full buffer may have wrapped, so its oldest row sits at tailHead; a partly filled
            // one never wrapped and starts at slot 0. Example: tailCount 3 and five rows after the
            // head fill slots 0,1,2,0,1, leaving tailHead at 2, so the rows come out in file order
            // as the third, fourth and fifth of those five.
            int start = (tailCollected == tailCount) ? tailHead : 0;
            for (int t = 0; t < tailCollected; t++)
            {
                int idx = (start + t) % tailCount;
                tailCollectedList.Add(tailBuffer[idx]);
                tailCollectedIndices.Add(tailBufferIndices[idx]);
            }
        }

        // Combine head + tail into one sample list.
        var allSampleRows = new List<IReadOnlyList<string>>(headRows.Count + tailCollectedList.Count);
        allSampleRows.AddRange(headRows);
        allSampleRows.AddRange(tailCollectedList);

        var allSampleIndices = new List<int>(headRowIndices.Count + tailCollectedIndices.Count);
        allSampleIndices.AddRange(headRowIndices);
        allSampleIndices.AddRange(tailCollectedIndices);

        cancellationToken.ThrowIfCancellationRequested();
        if (progress != null)
            progress.Report(new ScanProgress("Classifying rows", 0, 0));

        // Only head rows are classified, so the returned indices count from the first file row and
        // also address the combined list, where the head rows come first.
        var classification = RowClassifier.Classify(headRows, decimalSeparator);

        int columnCount;
        IReadOnlyList<string> columnNames;
        if (classification.HeaderRowIndex is int headerIndex && headerIndex >= 0 && headerIndex < headRows.Count)
        {
            columnNames = headRows[headerIndex];
            columnCount = columnNames.Count;
        }
        else
        {
            // When the first data index falls outside the head rows, for example when there are no
            // head rows at all, the column count is zero and no columns are produced.
            columnCount = classification.FirstDataRowIndex >= 0 && classification.FirstDataRowIndex < headRows.Count
                ? headRows[classification.FirstDataRowIndex].Count
                : 0;
            columnNames = Enumerable.Range(1, columnCount).Select(i => $"Col{i}").ToList();
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (progress != null)
            progress.Report(new ScanProgress("Inferring types (sampled)", 0, columnCount));

        // Clamped at zero so a negative first data index still yields a valid start position in
        // the combined list.
        var dataStartInCombined = Math.Max(0, classification.FirstDataRowIndex);

        var nulls = NullMarkerSet.Default;
        var types = new InferredType[columnCount];
        for (int c = 0; c < columnCount; c++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var columnValues = new List<string>(allSampleRows.Count - dataStartInCombined);
            for (int i = dataStartInCombined; i < allSampleRows.Count; i++)
            {
                if ((i & 8191) == 0) cancellationToken.ThrowIfCancellationRequested();
                var row = allSampleRows[i];
                // Rows shorter than the column count contribute an empty string, so every column's
                // value list has the same length.
                columnValues.Add(c < row.Count ? row[c] : "");
            }
            if (decimalSeparator != '.')
            {
                for (int i = 0; i < columnValues.Count; i++)
                {
                    if ((i & 8191) == 0) cancellationToken.ThrowIfCancellationRequested();
                    // Values are rewritten with '.' as the decimal point, so that with a comma
                    // separator "3,5" reaches the inferer as "3.5".
                    columnValues[i] = columnValues[i].Replace(decimalSeparator, '.');
                }
            }
            types[c] = TypeInferer.Infer(columnValues, nulls, cancellationToken);
            if (progress != null)
                progress.Report(new ScanProgress("Inferring types (sampled)", c + 1, columnCount));
        }

        // Full-file widening pass: scan every data row from the first data row on.
        types = FullFileTypeWidener.WidenIfNeeded(
            bytes, delimiter, decimalSeparator,
            classification.FirstDataRowIndex + 1,
            columnCount,
            types,
            nulls,
            progress,
            cancellationToken);

        var uniqueNames = Scanner.MakeUniqueFieldNames(columnNames);

        var columns = new ColumnSpec[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            columns[i] = new ColumnSpec(
                Index: i,
                RawHeader: i < columnNames.Count ? columnNames[i] : $"Col{i + 1}",
                SanitizedFieldName: uniqueNames[i],
                Alias: i < columnNames.Count ? columnNames[i] : $"Col{i + 1}",
                Type: types[i],
                MaxObservedTextLength: null);
        }

        // The head index matches the file offset, so a first data index of 2 gives row 3.
        var firstDataRow = classification.FirstDataRowIndex + 1; // 1-based
        // Rows read but not kept in the head + tail sample.
        var skippedRows = Math.Max(0, rowIdx - allSampleRows.Count);

        // The preamble takes every head row above the first data row, the header row included; Min
        // keeps Take within the head list.
        var preambleRows = headRows.Take(Math.Min(classification.FirstDataRowIndex, headRows.Count)).ToList();

        if (progress != null)
            progress.Report(new ScanProgress("Done", 0, 0));

        // rowIdx is passed as the total row count; the header dictionary, LAS metadata and anomaly
        // list are left empty for a sampled scan.
        return new ScanResult(
            opts.FilePath,
            encoding,
            delimiter,
            decimalSeparator,
            columns,
            allSampleRows,
            allSampleIndices,
            new Dictionary<string, string>(),
            Array.Empty<LasMetadataEntry>(),
            Array.Empty<Anomaly>(),
            rowIdx,
            0,
            firstDataRow,
            preambleRows,
            classification,
            0,
            true,
            skippedRows,
            null);
    }
}
