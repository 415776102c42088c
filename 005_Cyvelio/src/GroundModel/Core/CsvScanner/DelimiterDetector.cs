namespace Cyvelio.GroundModel.Core.CsvScanner;

public static class DelimiterDetector
{
    /// <summary>
    /// Order matters: on equal scores the earlier candidate wins, since only a strictly higher
    /// score replaces best.
    /// </summary>
    private static readonly char[] Candidates = [',', ';', '\t', '|'];

    /// <summary>
    /// Picks the candidate delimiter that appears on every sampled line with the most
    /// lines agreeing on its per-line count.
    /// </summary>
    public static char Detect(IReadOnlyList<string> sampleLines)
    {
        // No lines to measure, so the same default as an unrecognizable file.
        if (sampleLines.Count == 0) return ',';

        char? best = null;
        int bestScore = -1;

        foreach (var candidate in Candidates)
        {
            int score = ScoreDelimiter(sampleLines, candidate);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        // A score of 0 means every candidate was missing from some line.
        if (best is not null && bestScore > 0) return best.Value;

        // No candidate qualified: check for whitespace-aligned columns before defaulting.
        if (HasConsistentWhitespaceColumns(sampleLines)) return ' ';

        // Also reached when whitespace columns differ in count between lines.
        return ','; // single-column file (or genuinely unrecognizable) -- default
    }

    /// <summary>
    /// Number of sampled lines whose occurrence count of ``delim`` matches that of the
    /// first line. Returns 0 as soon as any sampled line does not contain ``delim`` at all.
    /// </summary>
    private static int ScoreDelimiter(IReadOnlyList<string> lines, char delim)
    {
        int expected = -1;
        int consistent = 0;
        foreach (var line in lines)
        {
            int c = 0;
            foreach (char ch in line)
                if (ch == delim) c++;

            // A line without the delimiter rules it out entirely.
            if (c == 0) return 0;

            // The first line sets the reference count; e.g. counts 3,3,4,3 score 3.
            if (expected < 0) expected = c;
            if (c == expected) consistent++;
        }

        // Guards the reference even though c == 0 already returned above.
        if (expected <= 0) return 0;

        return consistent;
    }

    /// <summary>
    /// Checks whether every sampled line splits into the same (>1) number of tokens when
    /// split on runs of spaces/tabs, i.e. the file is space/tab-aligned columns.
    /// Empty tokens (e.g. leading or trailing runs) are dropped before counting.
    /// </summary>
    private static bool HasConsistentWhitespaceColumns(IReadOnlyList<string> lines)
    {
        int expected = -1;
        foreach (var line in lines)
        {
            int columnCount = SplitOnWhitespaceRuns(line).Count();
            // A single-token line rules out whitespace columns for the whole sample.
            if (columnCount <= 1) return false;
            if (expected < 0) expected = columnCount;
            else if (columnCount != expected) return false;
        }

        // Requires at least one sampled line that is more than one column wide.
        return expected > 1;
    }

    /// <summary>
    /// Splits on runs of spaces and tabs only, dropping empty tokens so leading/trailing/
    /// repeated whitespace doesn't inflate the count.
    /// </summary>
    private static IEnumerable<string> SplitOnWhitespaceRuns(string s)
        => s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
}
