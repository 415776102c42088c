namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Splits LAS source lines into <see cref="LasSection"/> groups, one per
/// <c>~Letter</c> header. Lines before the first <c>~</c> header are
/// dropped.
///
/// <para>The cancellation token is checked every 8192 lines — the first
/// check happens at the <c>i = 0</c> mask boundary so a pre-cancelled token
/// throws deterministically before any line is processed.</para>
/// </summary>
public static class LasSectionParser
{
    /// <summary>
    /// Parses LAS source lines. <paramref name="lines"/> MUST already be
    /// materialised in memory.
    /// </summary>
    public static IReadOnlyList<LasSection> Parse(
        IReadOnlyList<string> lines,
        CancellationToken cancellationToken = default)
    {
        var sections = new List<LasSection>();
        string? pendingName = null;
        var pendingLines = new List<string>();
        int lineCounter = 0;

        foreach (var raw in lines)
        {
            // 0x1FFF masks the low 13 bits, so the check runs on lines 0, 8192, 16384 and so on;
            // the post-increment makes line 0 the first check.
            if ((lineCounter++ & 0x1FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            // Only a tilde in the first column starts a section; indented tildes stay body lines.
            if (raw.StartsWith('~'))
            {
                if (pendingName is not null)
                {
                    // A header with no body lines still produces a section with an empty line
                    // list.
                    sections.Add(new LasSection(pendingName, pendingLines));
                }
                pendingName = ExtractName(raw);
                // A new list per section is needed because the previous list was handed to
                // LasSection.
                pendingLines = new List<string>();
            }
            else if (pendingName is not null)
            {
                // Lines before the first header have no section and are dropped.
                pendingLines.Add(raw);
            }
        }

        // The last section has no following header to flush it, so it is added here.
        if (pendingName is not null)
        {
            sections.Add(new LasSection(pendingName, pendingLines));
        }

        return sections;
    }

    private static string ExtractName(string raw)
    {
        // "~Well Information" gives "Well" and "~A  DEPTH GR" gives "A". A bare "~" gives an empty
        // name.
        var body = raw.AsSpan(1).Trim();
        var sp = body.IndexOf(' ');
        return (sp < 0 ? body : body[..sp]).ToString();
    }
}
