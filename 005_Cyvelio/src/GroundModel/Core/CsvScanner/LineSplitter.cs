namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Splits text into physical lines at "\r\n", "\n" or "\r". A final line break does not add an
/// empty line.
/// </summary>
public static class LineSplitter
{
    public static IEnumerable<string> Split(string text)
    {
        // StringReader.ReadLine breaks at exactly these and gives no line after a final break.
        using var reader = new StringReader(text);
        while (reader.ReadLine() is string line)
            yield return line;
    }
}
