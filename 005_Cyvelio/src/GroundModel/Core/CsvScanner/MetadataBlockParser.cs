using System.Text.RegularExpressions;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Reads the preamble rows above the data as key/value pairs. Without a separator the first
/// cell is the key and the next non-empty cell the value; with one, the row's text is split at
/// its first separator (<c>\s</c> means any whitespace). A row that has text but no pair is
/// flagged. The first occurrence of a key wins.
/// </summary>
public static class MetadataBlockParser
{
    public static (IReadOnlyDictionary<string, string> Metadata, IReadOnlyList<Anomaly> Anomalies) Parse(
        IReadOnlyList<IReadOnlyList<string>> rows,
        int firstFileLine,
        char delimiter,
        string? kvSeparator)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var anomalies = new List<Anomaly>();
        for (int i = 0; i < rows.Count; i++)
        {
            var cells = rows[i].Select(c => c.Trim()).ToList();
            if (cells.All(c => c.Length == 0)) continue;
            string? key = null, value = null;
            if (kvSeparator is null)
            {
                var filled = cells.Where(c => c.Length > 0).ToList();
                if (cells[0].Length > 0 && filled.Count > 1)
                {
                    key = cells[0];
                    value = filled[1];
                }
            }
            else
            {
                var text = string.Join(delimiter, rows[i]).Trim();
                var parts = kvSeparator == @"\s"
                    ? Regex.Split(text, @"\s+", RegexOptions.None)
                    : text.Split(kvSeparator, 2);
                if (parts.Length > 1 && parts[0].Trim().Length > 0)
                {
                    key = parts[0].Trim();
                    value = string.Join(" ", parts.Skip(1)).Trim();
                }
            }
            if (key is null)
            {
                if (kvSeparator is not null)
                    anomalies.Add(new Anomaly(firstFileLine + i, -1, string.Join(delimiter, rows[i]), FlagReason.MalformedMetadataRow, AnomalyAction.SkipRow));
                continue;
            }
            metadata.TryAdd(key, value!);
        }
        return (metadata, anomalies);
    }
}
