using System.Text.RegularExpressions;

namespace Cyvelio;

public class AGSLineSplitter
{
    private readonly Regex regexp;
    private List<string> recycled_row = new();

    public AGSLineSplitter()
    {
        regexp = new Regex(AGSWordRegExp, RegexOptions.Compiled);
    }

    public void Allocate(int count)
    {
        // Fixes the length of the reused row. SplitLineRecycle never grows it, so Allocate must be
        // called with the heading count first.
        recycled_row = new List<string>(new string[count]);
    }

    public bool ValueExists(string text, string value)
    {
        return text.Contains("\"" + value + "\"");
    }

    /// <summary>
    /// A line with no quoted fields yields an empty list. Text outside quotes is never matched, so
    /// it is silently dropped.
    /// </summary>
    public List<string> SplitLine(string text)
    {
        var matches = regexp.Matches(text);
        var fields = new List<string>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var isLast = i == matches.Count - 1;
            fields.Add(StripQuoting(matches[i].Value, isLast));
        }

        return fields;
    }

    /// <summary>
    /// Returns the same list instance on every call, so the caller must copy it before splitting
    /// the next line. Matches beyond the allocated length are dropped.
    /// </summary>
    public List<string> SplitLineRecycle(string text)
    {
        var matches = regexp.Matches(text);
        var oldRowLength = recycled_row.Count;
        var fillLen = Math.Min(matches.Count, oldRowLength);
        for (var i = 0; i < fillLen; i++)
        {
            // isLast is measured against the match count, not the fill length. When extra matches
            // are cut off, the final kept field still has its trailing comma stripped.
            var isLast = i == matches.Count - 1;
            recycled_row[i] = StripQuoting(matches[i].Value, isLast);
        }

        // Clear out any leftover fields from the previous row when the
        // new line has fewer matches than the recycled list.
        for (var i = fillLen; i < oldRowLength; i++)
            recycled_row[i] = string.Empty;

        return recycled_row;
    }

    // Strip one leading quote and the closing quote; for every field but the
    // last, the closing quote is followed by the separating comma.
    private static readonly Regex quote_start = new("^\"", RegexOptions.Compiled);
    private static readonly Regex quote_end = new("\"$", RegexOptions.Compiled);
    private static readonly Regex quote_end_comma = new("\",$", RegexOptions.Compiled);

    private static string StripQuoting(string raw, bool isLastField)
    {
        var tmp = quote_start.Replace(raw, string.Empty);
        tmp = isLastField ? quote_end.Replace(tmp, string.Empty) : quote_end_comma.Replace(tmp, string.Empty);
        return tmp;
    }


    /// <summary>
    /// Lazy match from one quote to the next quote that is followed by a comma or end of line. A
    /// quote inside a value, followed by a comma, ends the field early.
    /// </summary>
    public static string AGSWordRegExp = "\".*?\"(,|$)";
}
