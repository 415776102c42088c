using System.Globalization;

namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Resolves the elevation offset that the LAS picker selection
/// represents — the value the user wants added to the file's
/// depth-below-reference to produce XYZ.
///
/// <para>The safe fallback is <see cref="UseMeasuredDepthSentinel"/>;
/// <see cref="AutoDefault"/> picks a reference mnemonic from the file's
/// own <c>~Well Information Section</c> when one is declared.</para>
///
/// <para>"Is this a null value" is delegated to the shared
/// <see cref="NullMarkerSet.IsNull(string?)"/> contract, extended by the
/// file's own null marker when supplied.</para>
/// </summary>
public static class ElevationResolver
{
    /// <summary>Picker entry that bypasses the file entirely (offset = 0).</summary>
    public const string UseMeasuredDepthSentinel = "<Use measured depth>";

    /// <summary>
    /// Picker entry that takes the offset from the manual-entry value
    /// instead of the file.
    /// </summary>
    public const string ManualSentinel = "<Manual>";

    /// <summary>
    /// Picks the file's declared elevation reference for the LAS import.
    /// When <c>LMF</c> names KB, DF or GL and the matching
    /// <c>EKB</c>/<c>EDF</c>/<c>EGL</c> mnemonic is present, that one wins;
    /// otherwise the first present of EREF, EKB, EDF, EGL, ELEV is
    /// returned, or the <see cref="UseMeasuredDepthSentinel"/> sentinel
    /// when none is present.
    ///
    /// <para>Match is exact-mnemonic against the metadata-captured key set;
    /// a section that didn't declare any reference falls through to the
    /// sentinel.</para>
    /// </summary>
    public static string AutoDefault(IReadOnlyDictionary<string, string> wellMnemonics)
    {
        // The LMF code is trimmed and upper-cased, so " kb " still selects EKB.
        if (wellMnemonics.TryGetValue("LMF", out var lmf))
        {
            var preferred = lmf.Trim().ToUpperInvariant() switch
            {
                "KB" => "EKB",
                "DF" => "EDF",
                "GL" => "EGL",
                _    => null,
            };
            // A declared LMF whose elevation mnemonic is absent does not win; the search falls
            // back to the fixed order below.
            if (preferred != null && wellMnemonics.ContainsKey(preferred))
                return preferred;
        }

        // The order is the priority: EREF beats the specific references, and the generic ELEV
        // comes last.
        foreach (var candidate in new[] { "EREF", "EKB", "EDF", "EGL", "ELEV" })
        {
            if (wellMnemonics.ContainsKey(candidate))
                return candidate;
        }
        return UseMeasuredDepthSentinel;
    }

    /// <summary>
    /// Resolves the picker selection to the numeric offset added to the
    /// file's depth-below-reference to produce XYZ elevation.
    ///
    /// <para>Sentinel cases (handled before the dictionary lookup so
    /// they don't need the dictionary populated):</para>
    /// <list type="bullet">
    ///   <item><see cref="UseMeasuredDepthSentinel"/> -> <c>0.0</c>.</item>
    ///   <item><see cref="ManualSentinel"/> -> <paramref name="manual"/>.</item>
    /// </list>
    ///
    /// <para>Mnemonic case: looks up the key in
    /// <paramref name="wellMnemonics"/>. Missing or unparsable values
    /// fall through to <c>0.0</c> — that's a "no reference available"
    /// state, not an error.</para>
    /// </summary>
    public static double ResolveOffset(
        string? selection,
        double manual,
        IReadOnlyDictionary<string, string> wellMnemonics)
    {
        // Sentinels and a null selection are handled before the lookup, so TryGetValue always
        // receives a key.
        if (selection == UseMeasuredDepthSentinel) return 0.0;
        if (selection is null) return 0.0;
        if (selection == ManualSentinel) return manual;

        // An unparsable or missing value gives 0.0, the same as the measured-depth sentinel, so
        // callers cannot tell them apart.
        return wellMnemonics.TryGetValue(selection, out var raw)
            && double.TryParse(raw.Trim(), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out var v)
                ? v
                : 0.0;
    }

    /// <summary>
    /// Entry-aware overload: looks up the selected mnemonic's value and
    /// parses it as an invariant-culture number. Null-marker values and
    /// unparsable values yield <c>0.0</c>. The Well section is searched
    /// first, then the Parameter section, so two same-mnemonic rows in
    /// different sections can't shadow each other.
    /// </summary>
    public static double ResolveOffset(
        string? selection,
        double manual,
        IReadOnlyList<LasMetadataEntry> entries,
        string? fileNullMarker = null)
    {
        if (selection == UseMeasuredDepthSentinel) return 0.0;
        if (selection == ManualSentinel) return manual;

        // Prefer Well-section entries; fall back to the Parameter section.
        var entry = entries.FirstOrDefault(e =>
                        e.Section == "Well"      && e.Mnemonic == selection)
                 ?? entries.FirstOrDefault(e =>
                        e.Section == "Parameter" && e.Mnemonic == selection);
        // The float literal converts to 0.0, so this returns the same value as the other
        // fall-through paths.
        if (entry is null) return 0f;

        var raw = entry.Value.Trim();
        // A null marker such as the file's own declared value yields 0.0 rather than being parsed
        // as a real elevation.
        if (IsNullValue(raw, fileNullMarker)) return 0.0;

        return double.TryParse(raw, NumberStyles.Float,
                               CultureInfo.InvariantCulture, out var v)
            ? v
            : 0.0;
    }

    /// <summary>
    /// Manual-text convenience overload: parses <paramref name="manualText"/>
    /// only when the selection is <see cref="ManualSentinel"/> (otherwise
    /// the manual value is irrelevant), then delegates to the entries
    /// overload.
    /// </summary>
    public static double ResolveOffset(
        string? selection,
        string? manualText,
        IReadOnlyList<LasMetadataEntry> entries,
        string? fileNullMarker = null)
    {
        // In manual mode the entries and null marker are never read; unparsable text gives 0.0.
        if (selection == ManualSentinel)
        {
            return double.TryParse(manualText, NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out var m)
                ? m
                : 0.0;
        }

        // Passing 0.0 as the manual value is harmless because the manual sentinel was already
        // handled above.
        return ResolveOffset(selection, 0.0, entries, fileNullMarker);
    }

    /// <summary>
    /// Null-value detector for the LAS strictness path. Honours the
    /// file's own null declaration (<paramref name="fileNullMarker"/>,
    /// additive with the shared defaults) on top of
    /// <see cref="NullMarkerSet.Default"/>.
    /// </summary>
    private static bool IsNullValue(string? raw, string? fileNullMarker)
    {
        // An empty file marker is ignored, so the shared defaults alone decide.
        var nulls = string.IsNullOrEmpty(fileNullMarker)
                  ? NullMarkerSet.Default
                  : NullMarkerSet.Default.With(fileNullMarker);
        return nulls.IsNull(raw);
    }
}
