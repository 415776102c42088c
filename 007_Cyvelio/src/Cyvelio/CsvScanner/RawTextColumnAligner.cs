using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cyvelio.CsvScanner;

/// <summary>
/// Renders delimited text with every column padded to a shared width for the
/// synchronized alignment overlay. Padding is display-only: the buffer text is
/// never modified. Comment lines and blank lines are emitted verbatim so they
/// stay visually distinct from the aligned table.
/// </summary>
internal static class RawTextColumnAligner
{
    public static string Align(string rawText, char delimiter)
    {
        if (string.IsNullOrEmpty(rawText))
            return rawText;

        var layout = BuildLayout(rawText, delimiter);
        var lines = layout.Lines;
        var tableRows = layout.TableRows;
        var widths = layout.Widths;
        // With only comment or blank lines there is nothing to align, so the input comes back
        // unchanged.
        if (tableRows.Count == 0)
            return rawText;

        var builder = new StringBuilder(rawText.Length + 64 * tableRows.Count);
        for (var i = 0; i < lines.Length; i++)
        {
            if (tableRows.TryGetValue(i, out var fields))
            {
                for (var c = 0; c < widths.Count; c++)
                {
                    // Rows shorter than the widest row are filled with empty values so later
                    // columns keep their place.
                    var value = c < fields.Length ? fields[c] : string.Empty;
                    // The last column gets no padding, so aligned lines carry no trailing spaces.
                    if (c == widths.Count - 1)
                        builder.Append(value);
                    else
                    {
                        // The shared column width is padded out to the width of the
                        // widest value plus three spaces, so adjacent columns never
                        // touch.
                        builder.Append(value.PadRight(widths[c] + 3));
                    }
                }
            }
            else
                builder.Append(StripCr(lines[i]));

            if (i < lines.Length - 1)
                builder.Append('\n');
        }

        return builder.ToString();
    }

    public static string BuildColumnNumberHeader(string rawText, char delimiter)
    {
        if (string.IsNullOrEmpty(rawText))
            return string.Empty;

        // This uses the same layout as the aligned text, so each column number sits over its
        // column.
        var widths = BuildLayout(rawText, delimiter).Widths;
        if (widths.Count == 0)
            return string.Empty;

        var builder = new StringBuilder();
        for (var i = 0; i < widths.Count; i++)
        {
            var label = (i + 1).ToString(CultureInfo.InvariantCulture);
            if (i == widths.Count - 1)
                builder.Append(label);
            else
            {
                // Width is at least the column number length so the caption stays
                // aligned even when the data values are narrower than the number.
                builder.Append(label.PadRight(widths[i] + 3));
            }
        }

        return builder.ToString();
    }

    private static RawTextLayout BuildLayout(string rawText, char delimiter)
    {
        // Splitting on '\n' alone keeps any '\r'; each line is stripped before measuring, and '\n'
        // is used as the only separator on output.
        var lines = rawText.Split('\n');
        var tableRows = new Dictionary<int, string[]>();
        var widths = new List<int>();
        for (var i = 0; i < lines.Length; i++)
        {
            var line = StripCr(lines[i]);
            // Blank and '#' lines get no entry in the row map, so they add nothing to the widths
            // and are written back as they were.
            if (IsNonTableLine(line))
                continue;

            var fields = SplitFields(line, delimiter);
            tableRows[i] = fields;
            for (var c = 0; c < fields.Length; c++)
            {
                var numberWidth = (c + 1).ToString(CultureInfo.InvariantCulture).Length;
                if (c >= widths.Count)
                    widths.Add(numberWidth);
                // Each width covers both the widest value and the digit count of the column
                // number, e.g. column 10 with values "a" and "bc" gets width 2.
                widths[c] = Math.Max(widths[c], Math.Max(fields[c].Length, numberWidth));
            }
        }

        return new RawTextLayout(lines, tableRows, widths);
    }

    private static bool IsNonTableLine(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0)
            return true;
        if (trimmed[0] == '#')
            return true;
        return false;
    }

    private static string[] SplitFields(string line, char delimiter)
    {
        // A space delimiter also splits on tabs and collapses runs of whitespace, so a leading
        // space or a doubled space never yields an empty field; any other delimiter keeps empty
        // fields.
        return delimiter == ' ' ? line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries) : line.Split(delimiter);
    }

    private static string StripCr(string line)
    {
        return line.Length > 0 && line[^1] == '\r' ? line[..^1] : line;
    }

    private sealed record RawTextLayout(string[] Lines, Dictionary<int, string[]> TableRows, List<int> Widths);
}
