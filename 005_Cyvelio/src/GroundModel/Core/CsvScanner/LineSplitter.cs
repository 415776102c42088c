namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Splits text into physical lines at "\r\n", "\n" or "\r". A final line break does not add an
/// empty line.
/// </summary>
public static class LineSplitter
{
    public static IEnumerable<string> Split(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '\n' && c != '\r') continue;
            yield return text.Substring(start, i - start);
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            start = i + 1;
        }
        if (start < text.Length) yield return text.Substring(start);
    }
}
