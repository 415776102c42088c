namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Classifies the depth-bearing columns of a log feature class so the
/// Defaults conversion dialog can offer sensible pickers without the user
/// having to parse field names themselves.
/// <para>
/// Outcomes:
/// <list type="bullet">
/// <item><description>
/// <b>Typed</b> — nullable attributes that follow a recognised
/// <c>&lt;TYPE&gt;_&lt;TOP|BASE|DPTH|FROM|TO&gt;</c> ending, ordered by
/// priority. When the two highest-priority columns carry different type
/// prefixes, only the first is returned.
/// </description></item>
/// <item><description>
/// <b>Ambiguous</b> — no typed column exists; the first nullable attribute
/// named by a recognised LAS depth mnemonic is returned instead.
/// </description></item>
/// </list>
/// </para>
/// </summary>
public static class DepthColumnClassifier
{
    private static readonly string[] DepthEndings = { "TOP", "BASE", "DPTH", "FROM", "TO" };

    /// <summary>LAS-style mnemonics that signal a flat ambiguous depth log.</summary>
    private static readonly HashSet<string> LasDepthMnemonics = new(StringComparer.OrdinalIgnoreCase)
    {
        "DEPT", "DEPTH", "MD", "TVD", "TVDSS",
    };

    /// <summary>
    /// Returns the qualifying field names in the order they should appear
    /// in the Defaults dialog. Empty list when the log carries no depth
    /// columns at all.
    /// </summary>
    public static IReadOnlyList<string> Classify(IReadOnlyList<(string Name, bool IsNullable)> fields)
    {
        // The filters run before sorting, so non-nullable and LBSG_ prefixed fields can never be
        // chosen however high they would rank.
        var depthCols = fields
            .Where(f => f.IsNullable)
            .Where(f => !f.Name.StartsWith("LBSG_"))
            .Where(f => DepthEndings.Any(e => f.Name.EndsWith("_" + e)))
            .Select(f => f.Name)
            .OrderBy(AgsHeaderKey)
            .ToList();

        // Only the first two columns are compared. SAMP_TOP with SAMP_BASE gives both, while
        // SPEC_DPTH with SAMP_TOP gives just SPEC_DPTH.
        if (depthCols.Count > 1
            && FirstSegment(depthCols[0]) != FirstSegment(depthCols[1]))
        {
            // Mixed type prefixes: surface only the highest-priority column.
            return new[] { depthCols[0] };
        }

        // The mnemonic fallback runs only when no typed column exists; if no mnemonic matches
        // either, the empty list is returned.
        if (depthCols.Count == 0)
        {
            // Fallback: ambiguous log with no typed convention. Surface the
            // first recognised LAS depth mnemonic.
            var ambiguous = fields
                .Where(f => f.IsNullable && LasDepthMnemonics.Contains(f.Name))
                .Select(f => f.Name)
                .FirstOrDefault();
            if (ambiguous is not null) return new[] { ambiguous };
        }

        return depthCols;
    }

    private static string FirstSegment(string name)
    {
        var idx = name.IndexOf('_');
        return idx < 0 ? name : name[..idx];
    }

    /// <summary>
    /// Matching is exact and case-sensitive. SPEC_DPTH sorts first at 0, and a name with none of
    /// the listed endings gets int.MaxValue.
    /// </summary>
    private static int AgsHeaderKey(string header) => header switch
    {
        "SPEC_DPTH"        => 0,
        "SPEC_BASE"        => 1,
        "SAMP_TOP"         => 2,
        "SAMP_BASE"        => 3,
        _ when header.EndsWith("_DPTH") => 4,
        _ when header.EndsWith("_TOP")  => 5,
        _ when header.EndsWith("_BASE") => 6,
        _ when header.EndsWith("_FROM") => 7,
        _ when header.EndsWith("_TO")   => 8,
        _ => int.MaxValue,
    };
}
