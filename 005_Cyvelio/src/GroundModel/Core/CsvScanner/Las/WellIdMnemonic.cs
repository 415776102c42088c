namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Resolves the well-identifier mnemonic from a parsed LAS <c>~Well</c>
/// section per a priority list. The default priority is <c>UWI</c>
/// (Unique Well Identifier), then <c>API</c> (American Petroleum Institute);
/// callers may pass another list to change the order without a code change.
/// </summary>
public static class WellIdMnemonic
{
    /// <summary>
    /// Returns the first mnemonic present in <paramref name="wellMnemonics"/>
    /// per the given priority list. The first match wins; if no
    /// candidate is present, returns <c>null</c>.
    /// </summary>
    public static (string Name, string Value)? Resolve(
        IReadOnlyDictionary<string, string> wellMnemonics,
        IReadOnlyList<string> candidates)
    {
        // Lookup follows the dictionary's own comparer; one from LasPreset matches "uwi" as "UWI".
        foreach (var c in candidates)
        {
            if (wellMnemonics.TryGetValue(c, out var v))
            {
                // Returns the candidate as spelled in the list, not as written in the file. An
                // empty value still counts as present.
                return (c, v);
            }
        }
        // Also null when the candidate list is empty.
        return null;
    }

    /// <summary>
    /// Default priority list: <c>UWI</c> first, then <c>API</c>.
    /// </summary>
    public static IReadOnlyList<string> DefaultCandidates { get; } = ["UWI", "API"];
}
