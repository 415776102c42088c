/*
 * Builds an import preview from raw file bytes: it decodes the text, splits it into rows, decides
 * which rows are preamble, header, units and data, infers a type for each column and flags
 * anomalies, then returns everything in a ScanResult. Scan chooses between the LAS well-log path
 * and the delimited-text path, and the delimited path hands a row-capped scan to
 * SampledScanRunner. Otherwise the whole text goes through comment blanking, delimiter detection,
 * SepCsvReader, row classification with user overrides and preamble parsing. The LAS path and the
 * uncapped delimited path then share the same later steps: per-column type inference over the data
 * rows, unique field-name generation that avoids reserved words, and anomaly flagging, with
 * cancellation polled every 8192 items in the long loops.
 */
using System.Globalization;
using System.Text;
using Cyvelio.GroundModel.Core.CsvScanner.Las;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Holds no mutable state; the only static field is the read-only ReservedFieldNames set, so
/// results depend only on the arguments.
/// </summary>
public static class Scanner
{
    /// <summary>
    /// Unified entry point for CSV and LAS previews. Dispatches to
    /// <see cref="ScanCsv"/> or <see cref="ScanLas"/> based on
    /// <see cref="ScanOptions.LasPreset"/>.
    /// </summary>
    public static ScanResult Scan(
        ReadOnlySpan<byte> bytes,
        ScanOptions opts,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only the LasPreset flag decides the path; the bytes are not inspected here, so a LAS
        // file scanned with the flag off goes through delimited-text detection.
        return opts.LasPreset
            ? ScanLas(bytes, opts, progress, cancellationToken)
            : ScanCsv(bytes, opts, progress, cancellationToken);
    }

    /// <summary>
    /// Produces a preview for delimited text. A positive MaxScanRows takes the sampled path, and
    /// otherwise the whole file is decoded and split. In both cases LasPreset is forced off in the
    /// options passed on.
    /// </summary>
    public static ScanResult ScanCsv(
        ReadOnlySpan<byte> bytes,
        ScanOptions opts,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any decoding, so a token that is already cancelled costs no work.
        cancellationToken.ThrowIfCancellationRequested();

        // The totals are zero because the amount of work is unknown until the text is decoded.
        progress?.Report(new ScanProgress("Decoding", 0, 0));
        // The same detected encoding serves the preview slice, the whole-file decode and the
        // Encoding field of the result.
        var encoding = EncodingDetector.Detect(bytes);

        // When the caller caps the scan (`MaxScanRows`), skip the whole-file
        // line split and let SampledScanRunner read only the rows it needs.
        if (opts.MaxScanRows is { } maxScanRows and > 0)
        {
            // An explicit OverrideDelimiter wins; the 8 KB preview is decoded only when it is
            // null.
            char resolvedDelimiter = opts.OverrideDelimiter
                ?? AutoDetectDelimiterFromBytesPreview(bytes, encoding);
            // If both were the same character, a cell such as 1,5 could not be told apart from two
            // fields, so the scan stops with ArgumentException instead of guessing.
            if (resolvedDelimiter == opts.DecimalSeparator)
                throw new ArgumentException("Decimal separator equals the detected delimiter.");

            // The head window takes up to 200 rows; the rest of the cap goes
            // to the tail window.
            int headCap = Math.Min(200, maxScanRows);
            // Example: a cap of 250 gives headCap 200 and tailCap 50, and a cap of 120 gives
            // headCap 120 and tailCap 0.
            int tailCap = Math.Max(0, maxScanRows - headCap);

            // ToArray copies the whole span into a new array for SampledScanRunner, so on this
            // path the file bytes are held twice.
            var capBytes = bytes.ToArray();
            // The result comes straight from SampledScanRunner; this method does none of the
            // comment blanking, override handling or type inference that ScanGeneric does.
            return SampledScanRunner.Run(
                capBytes,
                encoding,
                resolvedDelimiter,
                opts.Quote,
                opts.DecimalSeparator,
                opts with { LasPreset = false },
                headCap,
                tailCap,
                progress,
                cancellationToken);
        }

        // No cap: scan the whole file.
        var text = encoding.GetString(bytes);
        // The text is turned into a list first because ScanGeneric needs indexed access for
        // comment blanking and for sampling the first 20 lines.
        var lines = SplitLinesWithCancellation(text, progress, cancellationToken);

        // CSV scans always run with the LAS preset switched off.
        return ScanGeneric(bytes, lines, encoding, opts with { LasPreset = false }, progress, cancellationToken);
    }

    /// <summary>
    /// Cheap delimiter heuristic used by the capped path. Looks at the first
    /// 20 lines of the first 8 KB of the file to spot the delimiter.
    /// </summary>
    private static char AutoDetectDelimiterFromBytesPreview(
        ReadOnlySpan<byte> bytes,
        Encoding encoding)
    {
        // Example: a 3 KB file is decoded whole, while a 1 MB file contributes only its first 8192
        // bytes.
        int previewLen = Math.Min(bytes.Length, 8 * 1024);
        var preview = encoding.GetString(bytes[..previewLen]);
        // If the first 8 KB holds fewer than 20 lines, fewer are sampled, and the last sampled
        // line may be cut off at the byte boundary.
        var previewLines = LineSplitter.Split(preview).Take(20).ToList();
        return DelimiterDetector.Detect(previewLines);
    }

    /// <summary>
    /// Decodes the whole text and hands it to the LAS parser with LasPreset forced on; unlike
    /// ScanCsv, this path has no row cap.
    /// </summary>
    public static ScanResult ScanLas(
        ReadOnlySpan<byte> bytes,
        ScanOptions opts,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Binary LiDAR LAS files are rejected; only LAS well-log text is supported.
        if (IsBinaryLidarLas(bytes))
            throw new NotSupportedException(
                "This appears to be a binary LiDAR LAS file. LAS Import supports LAS well-log text files only.");

        progress?.Report(new ScanProgress("Decoding", 0, 0));
        // Encoding detection runs only after the binary check, so a binary file is rejected before
        // any decoding.
        var encoding = EncodingDetector.Detect(bytes);
        var text = encoding.GetString(bytes);
        var lines = SplitLinesWithCancellation(text, progress, cancellationToken);
        return ScanLasText(lines, encoding, opts with { LasPreset = true }, progress, cancellationToken);
    }

    /// <summary>
    /// Collects every line into a list. Both checks use bit masks because 8192 and 65536 are powers
    /// of two: at count 16384 only cancellation is checked, and at 65536 progress is reported as
    /// well. The progress test is nested inside the cancellation test because every multiple of
    /// 65536 is also a multiple of 8192.
    /// </summary>
    private static List<string> SplitLinesWithCancellation(
        string text,
        IProgress<ScanProgress>? progress,
        CancellationToken ct)
    {
        // Checks for cancellation every 8192 lines and reports progress every
        // 65536 lines.
        var lines = new List<string>();
        progress?.Report(new ScanProgress("Splitting lines", 0, 0));
        int count = 0;
        foreach (var line in LineSplitter.Split(text))
        {
            lines.Add(line);
            count++;
            if ((count & 0x1FFF) == 0) // every 8192 lines
            {
                ct.ThrowIfCancellationRequested();
                if ((count & 0xFFFF) == 0 && progress is not null)
                    progress.Report(new ScanProgress("Splitting lines", count, 0));
            }
        }
        // Cancellation after the last checkpoint is not seen here; both callers check the token
        // again before their next stage.
        return lines;
    }

    /// <summary>
    /// Matches the four ASCII bytes "LASF" at offset 0; input shorter than four bytes is never
    /// treated as binary.
    /// </summary>
    private static bool IsBinaryLidarLas(ReadOnlySpan<byte> bytes)
    {
        return bytes.Length >= 4
            && bytes[0] == 'L'
            && bytes[1] == 'A'
            && bytes[2] == 'S'
            && bytes[3] == 'F';
    }

    /// <summary>
    /// Parses the LAS sections, applies the preset, and splits each data line into
    /// whitespace-separated fields. It then infers a type per curve and builds column specs from
    /// the curve mnemonics, using the units only for aliases.
    /// </summary>
    private static ScanResult ScanLasText(
        IReadOnlyList<string> lines,
        Encoding encoding,
        ScanOptions opts,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var lasResult = LasSectionParser.Parse(lines, cancellationToken);
        // The null set returned by the preset, not the default passed in, drives type inference
        // and flagging from here on.
        var prepared = LasPreset.Apply(lasResult, NullMarkerSet.Default, cancellationToken);

        var dataLines = prepared.DataSection.Lines;
        var dataRows = new List<IReadOnlyList<string>>(dataLines.Count);
        var dataLineNumbers = new List<int>(dataLines.Count);
        var malformedRowAnomalies = new List<Anomaly>();
        var curveCount = prepared.CurveMnemonics.Count;
        var nullSet = prepared.NullSet;

        // The arithmetic takes the data lines to be the last lines of the file and yields a
        // one-based line number. Example: 100 lines with 40 data lines gives 100 - 40 + 1 = 61.
        int dataStartIndex = lines.Count - dataLines.Count + 1;

        for (int i = 0; i < dataLines.Count; i++)
        {
            var raw = dataLines[i];
            int lineNumber = dataStartIndex + i;
            // A blank data line becomes a wrong-column-count anomaly with empty raw text and gets
            // no entry in dataRows or dataLineNumbers.
            if (string.IsNullOrWhiteSpace(raw))
            {
                malformedRowAnomalies.Add(new Anomaly(lineNumber, -1, "", FlagReason.WrongColumnCount, AnomalyAction.SkipRow));
                continue;
            }

            // Runs of spaces and tabs count as one separator, and quotes are not honoured.
            // Example: "1000.5  2.3\t-999.25" gives three fields.
            var fields = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // A row with the wrong field count is still kept below; only the anomaly records the
            // SkipRow action.
            if (fields.Count != curveCount)
                malformedRowAnomalies.Add(new Anomaly(lineNumber, -1, raw, FlagReason.WrongColumnCount, AnomalyAction.SkipRow));

            // dataRows and dataLineNumbers are appended together, so the same index refers to the
            // same row in both.
            dataRows.Add(fields);
            dataLineNumbers.Add(lineNumber);
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ScanProgress("Inferring types", 0, curveCount));

        // There is one type per curve. Rows with fewer fields contribute "" for the missing cells,
        // and fields beyond the curve count are never sampled.
        var columnTypes = new InferredType[curveCount];
        for (int col = 0; col < curveCount; col++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var samples = new List<string>(dataRows.Count);
            for (int i = 0; i < dataRows.Count; i++)
            {
                if ((i & 0x1FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                var fields = dataRows[i];
                samples.Add(col < fields.Count ? fields[col] : "");
            }
            // Unlike ScanGeneric, this path has no fallback for mostly-numeric text columns; the
            // inferer's verdict is used as is.
            columnTypes[col] = TypeInferer.Infer(samples, nullSet, cancellationToken);
            progress?.Report(new ScanProgress("Inferring types", col + 1, curveCount));
        }

        var fieldNames = MakeUniqueFieldNames(prepared.CurveMnemonics);
        // CurveUnits may be null or shorter than the mnemonics; the index guard in the lambda then
        // passes a null unit to the alias.
        var curveUnits = prepared.CurveUnits ?? Array.Empty<string>();
        var columns = prepared.CurveMnemonics
            .Select((name, i) => new ColumnSpec(
                i, name, fieldNames[i],
                AliasGenerator.MakeAlias(name, i < curveUnits.Count ? curveUnits[i] : null),
                columnTypes[i],
                null))
            .ToArray();

        progress?.Report(new ScanProgress("Flagging anomalies", 0, dataRows.Count));

        cancellationToken.ThrowIfCancellationRequested();
        // The decimal separator is fixed to '.' for flagging on this path, even though the result
        // reports opts.DecimalSeparator.
        var flagged = AnomalyFlagger.Flag(dataRows, columnTypes, nullSet, dataStartIndex, dataLineNumbers, '.', cancellationToken, progress);
        // Blank and wrong-width row anomalies come first, followed by the type anomalies from the
        // flagger.
        var anomalies = malformedRowAnomalies.Concat(flagged).ToList();
        progress?.Report(new ScanProgress("Flagging anomalies", dataRows.Count, dataRows.Count));

        progress?.Report(new ScanProgress("Done", 0, 0));
        return new ScanResult(
            FilePath: opts.FilePath,
            Encoding: encoding,
            Delimiter: ' ',
            DecimalSeparator: opts.DecimalSeparator,
            Columns: columns,
            DataRows: dataRows,
            DataRowLineNumbers: dataLineNumbers,
            MetadataBlock: prepared.WellMnemonics,
            LasMetadataEntries: prepared.MetadataEntries,
            Anomalies: anomalies,
            TotalRows: dataRows.Count,
            InvalidRowCount: anomalies.Select(a => a.FileLine).Distinct().Count(),
            DataStartLine: dataStartIndex,
            PreambleRows: Array.Empty<IReadOnlyList<string>>(),
            Classification: null,
            CommentLineCount: 0,
            NullMarker: prepared.NullMarker);
    }

    /// <summary>
    /// Handles a delimited file in a fixed order. It blanks comment lines, settles the delimiter,
    /// reads the rows and resolves the decimal separator. It then classifies the rows, applies user
    /// overrides and parses the preamble. Finally it collects the data band, infers column types,
    /// builds column specs and flags anomalies.
    /// </summary>
    private static ScanResult ScanGeneric(
        ReadOnlySpan<byte> bytes,
        IReadOnlyList<string> lines,
        Encoding encoding,
        ScanOptions opts,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Comment lines are blanked in place so delimiter detection and row
        // classification see them as empty, while file-line numbers stay
        // unchanged.
        var (effectiveLines, strippedLeadingCount) = StripCommentLines(lines, opts.CommentPrefix, cancellationToken);

        // The sample is taken from the first 20 lines after blanking, so comment lines appear in
        // it as empty strings instead of their text.
        var delimiter = opts.OverrideDelimiter
            ?? DelimiterDetector.Detect(effectiveLines.Take(20).ToList());
        if (delimiter == opts.DecimalSeparator)
            throw new ArgumentException("Decimal separator equals the detected delimiter.");

        // When no comments were stripped the reader works on the original
        // text; otherwise the effective lines are joined. Either way the text
        // is re-encoded as UTF-8, which the reader decodes.
        byte[] readerBytes;
        // The count covers every blanked comment line, not just the leading ones. If it is zero,
        // the lines are unchanged and the original text is read. Otherwise the blanked lines are
        // rejoined with '\n', which keeps row positions in line with file lines.
        if (strippedLeadingCount == 0)
        {
            readerBytes = Encoding.UTF8.GetBytes(encoding.GetString(bytes));
        }
        else
        {
            var joined = string.Join('\n', effectiveLines);
            readerBytes = Encoding.UTF8.GetBytes(joined);
        }
        // From here on, a row's zero-based index plus one is treated as its file line number.
        var rows = SepCsvReader.ReadAllAsListOfLists(readerBytes, delimiter, opts.Quote, cancellationToken, progress);

        // Detection runs only when the option holds the default '.'; any other separator given by
        // the caller is used without checking.
        var decimalSeparator = opts.DecimalSeparator != '.'
            ? opts.DecimalSeparator
            : DecimalSeparatorDetector.Detect(rows, opts.DecimalSeparator);
        // This fallback can only fire after detection, because an explicit separator already
        // failed the earlier check if it matched the delimiter. Example: with delimiter ',' and
        // detector output ',', the separator reverts to '.'.
        if (decimalSeparator == delimiter)
            decimalSeparator = opts.DecimalSeparator;

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ScanProgress("Classifying rows", 0, 0));
        var autoClassification = RowClassifier.Classify(rows, decimalSeparator);

        // rows.Count bounds the overrides, so a line number past the last row leaves the detected
        // value in place.
        var classification = ApplyUserOverrides(autoClassification, opts, rows.Count);
        var firstNonEmpty = FindFirstNonEmptyRowOneIndexed(rows, defaultIfAllEmpty: 1);
        // The start is one-based and defaults to the first non-empty row. The stop works as an
        // exclusive zero-based end, which is the same as an inclusive one-based line.
        int preambleStartTarget = opts.PreambleStartRow ?? firstNonEmpty;
        int preambleStopTarget = opts.PreambleStopRow ?? classification.MetadataBlockEnd;
        int preambleStartIdx = Math.Max(0, preambleStartTarget - 1);
        int preambleStopIdx = Math.Min(rows.Count, preambleStopTarget);
        // When the window is empty or inverted, the parser gets an empty list rather than a
        // negative Take.
        var (metadata, metadataAnomalies) = MetadataBlockParser.Parse(
            preambleStartIdx < preambleStopIdx
                ? rows.Skip(preambleStartIdx).Take(preambleStopIdx - preambleStartIdx).ToList()
                : new List<IReadOnlyList<string>>(),
            preambleStartIdx + 1,
            delimiter,
            opts.PreambleKvSeparator);

        // Without a header row, the names are Col1..ColN, sized to the first data row, or empty
        // when there is no such row.
        var headerCells = classification.HeaderRowIndex is int hi
            ? rows[hi]
            : SyntheticHeaders(rows.Count > classification.FirstDataRowIndex
                ? rows[classification.FirstDataRowIndex].Count
                : 0);

        IReadOnlyList<string?>? unitCells = classification.UnitRowIndex is int ui
            ? rows[ui]
            : null;

        // The header width defines the column count; data rows of any other width are flagged as
        // wrong-column-count anomalies.
        int columnCount = headerCells.Count;

        int dataStart = Math.Min(rows.Count, classification.FirstDataRowIndex);
        // Example: 100 rows, first data index 10 and last 99 give 90 rows. A last index below the
        // first clamps to zero rows, and a last index past the end is cut to rows.Count.
        int dataEnd = Math.Max(dataStart, Math.Min(rows.Count, classification.LastDataRowIndex + 1));
        int dataRowCount = dataEnd - dataStart;
        var dataRows = new List<IReadOnlyList<string>>(Math.Max(0, dataRowCount));
        var dataRowLineNumbers = new List<int>(Math.Max(0, dataRowCount));
        var malformedRowAnomalies = new List<Anomaly>();
        for (int fileIdx = dataStart; fileIdx < dataEnd; fileIdx++)
        {
            if ((fileIdx & 0x1FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            var row = rows[fileIdx];
            // Empty or whitespace-only rows in the data band are dropped without an anomaly,
            // unlike blank lines on the LAS path.
            if (IsEffectivelyEmpty(row)) continue;
            if (row.Count != columnCount)
                malformedRowAnomalies.Add(new Anomaly(fileIdx + 1, -1, string.Join(",", row), FlagReason.WrongColumnCount, AnomalyAction.SkipRow));
            dataRows.Add(row);
            dataRowLineNumbers.Add(fileIdx + 1);
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ScanProgress("Inferring types", 0, columnCount));

        // The delimited path always uses the default null markers, whatever the file contains.
        var nullSet = NullMarkerSet.Default;

        var columnTypes = new InferredType[columnCount];
        for (int col = 0; col < columnCount; col++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var samples = new List<string>(dataRows.Count);
            for (int i = 0; i < dataRows.Count; i++)
            {
                if ((i & 0x1FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                var fields = dataRows[i];
                samples.Add(col < fields.Count ? fields[col] : "");
            }
            // Only the sample copies are rewritten. Example: "3,75" with separator ',' becomes
            // "3.75". dataRows keep their original text, and the flagger receives the separator
            // itself.
            if (decimalSeparator != '.')
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    if ((i & 0x1FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                    samples[i] = samples[i].Replace(decimalSeparator, '.');
                }
            }

            var inferred = TypeInferer.Infer(samples, nullSet, cancellationToken);
            if (inferred != InferredType.String)
            {
                columnTypes[col] = inferred;
            }
            else
            {
                // A text column is re-inferred on its structured values when at
                // least 80% of its non-null cells parse as numbers or ISO dates,
                // so a few stray text cells don't turn the whole column to text.
                var nonNullSamples = new List<string>(samples.Count);
                for (int i = 0; i < samples.Count; i++)
                {
                    if ((i & 0x1FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                    if (!nullSet.IsNull(samples[i]))
                        nonNullSamples.Add(samples[i]);
                }

                // A column whose cells are all null stays String.
                if (nonNullSamples.Count == 0)
                {
                    columnTypes[col] = InferredType.String;
                }
                else
                {
                    int structuredCount = 0;
                    for (int i = 0; i < nonNullSamples.Count; i++)
                    {
                        if ((i & 0x1FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                        if (LooksStructured(nonNullSamples[i]))
                            structuredCount++;
                    }
                    // The 80% test is done in integers. Example: 10 non-null cells with 8
                    // structured give 40 >= 40, so the column is re-inferred from those 8; with 7
                    // structured, 35 < 40 keeps String.
                    columnTypes[col] = structuredCount * 5 >= nonNullSamples.Count * 4
                        ? TypeInferer.Infer(nonNullSamples.Where(LooksStructured), nullSet, cancellationToken)
                        : InferredType.String;
                }
            }
            progress?.Report(new ScanProgress("Inferring types", col + 1, columnCount));
        }

        // Field names come from the header cells, or the synthetic names, and are sanitized and
        // deduplicated.
        var fieldNames = MakeUniqueFieldNames(headerCells);
        var columns = Enumerable.Range(0, columnCount)
            .Select(i =>
            {
                string header = i < headerCells.Count ? headerCells[i] : $"Col{i + 1}";
                string? unitRaw = unitCells != null && i < unitCells.Count ? unitCells[i] : null;
                string alias = AliasGenerator.MakeAlias(header, unitRaw);
                // Only String columns get a maximum source length. It counts raw cell characters,
                // including surrounding whitespace, and is null for typed columns.
                int? sourceMaxLen = columnTypes[i] == InferredType.String
                    ? ComputeMaxColumnTextLength(dataRows, i, cancellationToken)
                    : (int?)null;
                return new ColumnSpec(i, header, fieldNames[i], alias, columnTypes[i], sourceMaxLen);
            })
            .ToArray();

        // This is the one-based line of the first row in the data band; the first row actually
        // kept can be later if leading rows in the band are empty.
        int firstDataLine = classification.FirstDataRowIndex + 1;
        progress?.Report(new ScanProgress("Flagging anomalies", 0, dataRows.Count));

        cancellationToken.ThrowIfCancellationRequested();
        // The anomalies are ordered as preamble anomalies, then wrong-width rows, then type
        // anomalies from the flagger.
        var anomalies = new List<Anomaly>(metadataAnomalies);
        anomalies.AddRange(malformedRowAnomalies);
        anomalies.AddRange(AnomalyFlagger.Flag(dataRows, columnTypes, nullSet, firstDataLine, dataRowLineNumbers, decimalSeparator, cancellationToken, progress));

        progress?.Report(new ScanProgress("Flagging anomalies", dataRows.Count, dataRows.Count));

        // A line with several anomalies counts once toward InvalidRowCount.
        var flaggedRows = anomalies.Select(a => a.FileLine).Distinct().Count();

        // Every row before the first data row is returned raw, including the header and unit rows
        // and any blanked comment lines.
        var preambleRaw = rows.Take(classification.FirstDataRowIndex).ToList();

        progress?.Report(new ScanProgress("Done", 0, 0));
        return new ScanResult(
            FilePath: opts.FilePath,
            Encoding: encoding,
            Delimiter: delimiter,
            DecimalSeparator: decimalSeparator,
            Columns: columns,
            DataRows: dataRows,
            DataRowLineNumbers: dataRowLineNumbers,
            MetadataBlock: metadata,
            LasMetadataEntries: Array.Empty<Cyvelio.GroundModel.Core.CsvScanner.Las.LasMetadataEntry>(),
            Anomalies: anomalies,
            TotalRows: dataRows.Count,
            InvalidRowCount: flaggedRows,
            DataStartLine: firstDataLine,
            PreambleRows: preambleRaw,
            Classification: classification,
            CommentLineCount: strippedLeadingCount,
            NullMarker: null);
    }

    /// <summary>
    /// Returns the longest cell length in characters for one column; cells missing from short rows
    /// count as 0, and no rows gives 0.
    /// </summary>
    private static int ComputeMaxColumnTextLength(
        IReadOnlyList<IReadOnlyList<string>> dataRows,
        int colIndex,
        CancellationToken ct)
    {
        int maxLength = 0;
        for (int i = 0; i < dataRows.Count; i++)
        {
            if ((i & 0x1FFF) == 0) ct.ThrowIfCancellationRequested();
            var row = dataRows[i];
            int length = colIndex < row.Count ? row[colIndex].Length : 0;
            if (length > maxLength) maxLength = length;
        }
        return maxLength;
    }

    /// <summary>
    /// Trims, then accepts an invariant-culture integer, an invariant float, including exponents
    /// such as 1e3 but not thousands separators such as 1,234, or a value the inferer reads as an
    /// ISO date.
    /// </summary>
    private static bool LooksStructured(string raw)
    {
        var trimmed = raw.Trim();
        return long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            || TypeInferer.CanParseAsIsoDate(trimmed);
    }

    /// <summary>
    /// A row is empty when it has no cells or all its cells are null, empty or whitespace.
    /// </summary>
    private static bool IsEffectivelyEmpty(IReadOnlyList<string> row)
    {
        if (row.Count == 0) return true;
        foreach (var cell in row)
        {
            if (!string.IsNullOrWhiteSpace(cell)) return false;
        }
        return true;
    }

    /// <summary>
    /// Example: 3 gives Col1, Col2, Col3, and 0 gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> SyntheticHeaders(int count)
    {
        return Enumerable.Range(1, count).Select(i => $"Col{i}").ToList();
    }

    /// <summary>
    /// Replace every line whose left-trimmed prefix matches
    /// <paramref name="prefix"/> with an empty line. Blanking (rather than
    /// removal) keeps the index of each line stable, so file-line numbers
    /// downstream stay correct.
    /// </summary>
    internal static (IReadOnlyList<string> Lines, int StrippedLeadingCount) StripCommentLines(
        IReadOnlyList<string> lines,
        string prefix,
        CancellationToken ct = default)
    {
        // With no prefix, the input is returned unchanged with a count of 0, which makes
        // ScanGeneric read the original text.
        if (string.IsNullOrEmpty(prefix)) return (lines, 0);

        var stripped = new List<string>(lines.Count);
        int strippedLeading = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            if ((i & 0x1FFF) == 0) ct.ThrowIfCancellationRequested();
            string line = lines[i];
            if (IsCommentLine(line, prefix))
            {
                stripped.Add(string.Empty);
                strippedLeading++;
            }
            else
            {
                stripped.Add(line);
            }
        }
        return (stripped, strippedLeading);
    }

    /// <summary>
    /// Skips leading whitespace, then compares the prefix ordinally, so case matters. Example: with
    /// prefix "#", "   # note" matches, but "x # y" does not.
    /// </summary>
    internal static bool IsCommentLine(string line, string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) return false;

        int start = 0;
        while (start < line.Length && char.IsWhiteSpace(line[start])) start++;
        // Guards the Compare call, so a line shorter than the prefix after its indentation is
        // never a comment.
        if (start + prefix.Length > line.Length) return false;

        return string.Compare(line, start, prefix, 0, prefix.Length, StringComparison.Ordinal) == 0;
    }

    /// <summary>
    /// Returns the one-based position of the first row with any non-blank cell, or the given
    /// default when every row is blank or there are none.
    /// </summary>
    private static int FindFirstNonEmptyRowOneIndexed(
        IReadOnlyList<IReadOnlyList<string>> rows,
        int defaultIfAllEmpty)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if (!IsEffectivelyEmpty(rows[i])) return i + 1;
        }
        return defaultIfAllEmpty;
    }

    /// <summary>
    /// Patch in user overrides for header/unit/data band rows. Out-of-bounds
    /// values are ignored and the auto-detected value stays. An explicit
    /// header or unit override without a line number clears that row. When
    /// no override is set, the auto-detected classification is kept.
    /// </summary>
    internal static RowClassification ApplyUserOverrides(
        RowClassification auto,
        ScanOptions opts,
        int totalRowCount)
    {
        int? header = auto.HeaderRowIndex;
        int? unit = auto.UnitRowIndex;
        int firstData = auto.FirstDataRowIndex;
        int lastData = auto.LastDataRowIndex;

        // IsExplicit separates "no override" from "override to no row"; only the latter clears the
        // header.
        if (opts.HeaderRowOverride.IsExplicit)
        {
            if (opts.HeaderRowOverride.OneIndexedLineNumber is int h)
            {
                var resolved = ResolveOneIndexedOverride(h, totalRowCount);
                if (resolved is int rh)
                    header = rh;
            }
            else
            {
                header = null;
            }
        }

        if (opts.UnitRowOverride.IsExplicit)
        {
            if (opts.UnitRowOverride.OneIndexedLineNumber is int u)
            {
                var resolved = ResolveOneIndexedOverride(u, totalRowCount);
                if (resolved is int ru)
                    unit = ru;
            }
            else
            {
                unit = null;
            }
        }

        // First and last data overrides are plain nullable ints, so they can move the band but
        // never clear it.
        if (opts.FirstDataRowOverride is int fd)
        {
            var resolved = ResolveOneIndexedOverride(fd, totalRowCount);
            if (resolved is int rfd)
                firstData = rfd;
        }

        if (opts.LastDataRowOverride is int ld)
        {
            var resolved = ResolveOneIndexedOverride(ld, totalRowCount);
            if (resolved is int rld)
                lastData = rld;
        }

        // MetadataBlockEnd is rebuilt from the final header index, falling back to the first data
        // index. Used as an exclusive end, it stops the preamble right before the header. No
        // ordering between the first and last data rows is enforced here; ScanGeneric clamps an
        // inverted band to zero rows.
        return new RowClassification(
            MetadataBlockEnd: header ?? firstData,
            HeaderRowIndex: header,
            UnitRowIndex: unit,
            FirstDataRowIndex: firstData,
            LastDataRowIndex: lastData);
    }

    /// <summary>
    /// Convert a 1-indexed file-line number to a 0-indexed row index inside
    /// the in-memory grid, bounds-checked. Out-of-range or non-positive
    /// values yield <c>null</c>.
    /// </summary>
    private static int? ResolveOneIndexedOverride(int? oneIndexed, int totalRowCount)
    {
        if (oneIndexed is null) return null;
        // Example: with 50 rows, 1 maps to 0, 50 maps to 49, and 0 or 51 gives null.
        int zeroIndexed = oneIndexed.Value - 1;
        if (zeroIndexed < 0 || zeroIndexed >= totalRowCount) return null;
        return zeroIndexed;
    }

    /// <summary>
    /// Derives a preview row cap from the file size and estimated row count.
    /// Files of at least 1 MB or 10 000 rows are capped at 250 rows; smaller
    /// files return <c>null</c> and are scanned in full.
    /// </summary>
    public static int? DeriveMaxScanRows(long fileSizeBytes, int estimatedRowCount)
    {
        // One megabyte here is 1,048,576 bytes. Example: 500 KB with 12,000 rows returns 250,
        // which ScanCsv splits into 200 head and 50 tail rows; 500 KB with 2,000 rows returns
        // null.
        if (fileSizeBytes >= 1L * 1024 * 1024 || estimatedRowCount >= 10_000)
            return 250;
        return null;
    }

    /// <summary>
    /// Sanitizes each header, appends "_field" to reserved words, then makes names unique
    /// case-insensitively by trying _1, _2 and so on. Example: "Depth", "depth", "Depth" become
    /// "Depth", "depth_1", "Depth_2", because "Depth_1" collides with "depth_1". Example: "Shape
    /// Area" becomes "Shape_Area_field".
    /// </summary>
    internal static IReadOnlyList<string> MakeUniqueFieldNames(IReadOnlyList<string> rawHeaders)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new string[rawHeaders.Count];
        for (int i = 0; i < rawHeaders.Count; i++)
        {
            string baseName = SanitizeFieldName(rawHeaders[i], i);
            if (ReservedFieldNames.Contains(baseName))
                baseName = TruncateFieldName(baseName + "_field");
            string candidate = baseName;
            int suffix = 1;
            while (!seen.Add(candidate))
            {
                string sfx = $"_{suffix++}";
                // The base is cut before the suffix is added, so a suffixed name still fits in 64
                // characters.
                candidate = TruncateFieldName(baseName, sfx.Length) + sfx;
            }
            result[i] = candidate;
        }
        return result;
    }

    /// <summary>
    /// Trims and replaces every character that is not a letter, digit or underscore with '_'. Blank
    /// input becomes Col{index+1}, a leading digit gets a '_' in front, and the result is cut to 64
    /// characters. Example: " 2nd depth (m)" becomes "_2nd_depth__m_".
    /// </summary>
    private static string SanitizeFieldName(string raw, int index)
    {
        var sb = new StringBuilder();
        var trimmed = raw.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
        }
        if (sb.Length == 0) sb.Append($"Col{index + 1}");
        if (char.IsDigit(sb[0])) sb.Insert(0, '_');
        return TruncateFieldName(sb.ToString());
    }

    private static string TruncateFieldName(string value, int reservedSuffixLength = 0)
    {
        // Example: a reserved suffix "_12" of length 3 cuts the base to 61 characters, and the
        // limit never drops below 1.
        int maxLength = Math.Max(1, 64 - reservedSuffixLength);
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// The match is case-insensitive, so "date" or "SELECT" as a header also gets "_field"
    /// appended.
    /// </summary>
    private static readonly HashSet<string> ReservedFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Add", "Alter", "And", "Asc", "Between", "By", "Column", "Create", "Date", "Delete", "Desc",
        "Drop", "Exists", "For", "From", "GlobalID", "Group", "In", "Insert", "Into", "Is", "Like",
        "Not", "Null", "ObjectID", "Or", "Order", "Select", "Set", "Shape", "Shape_Area",
        "Shape_Length", "Table", "Time", "Update", "Values", "Where"
    };
}
