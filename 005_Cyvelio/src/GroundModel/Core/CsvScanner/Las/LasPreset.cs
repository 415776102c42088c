namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

using System.Text.RegularExpressions;

/// <summary>
/// Applies LAS preset overrides to a baseline <see cref="NullMarkerSet"/>
/// and extracts the header information of a parsed LAS file.
///
/// <para><b>Preset semantics</b>:</para>
/// <list type="bullet">
///   <item>The operator's <c>~Well NULL.</c> value controls the
///         <b>input sentinel</b>, which is the on-disk token the reader
///         recognises as "missing data". When the file carries such a line,
///         its value is added to the baseline marker set; otherwise the
///         baseline is used unchanged.</item>
/// </list>
/// </summary>
public static class LasPreset
{
    /// <summary>
    /// Groups are mnemonic, units, data and description. Units must touch the dot with no space, so
    /// "DEPT.M   0.0 : Depth" gives units "M", and "NULL.   -999.25 : Null" gives empty units with
    /// data "-999.25". The data group stops at the first colon, so a colon inside the value cuts it
    /// short.
    /// </summary>
    private static readonly Regex MnemonicLine = new(
        @"^\s*([A-Za-z0-9_]+)\s*\.(\S*)\s+([^:]*):(.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Applies a preset to a parsed LAS section list and returns the
    /// resulting state. The caller's flow:
    /// <ol>
    ///   <li>Parse with <see cref="LasSectionParser.Parse"/>.</li>
    ///   <li>Call this method to locate the single <c>~A</c> (or <c>~ASCII</c>)
    ///       data section, extract well-header mnemonics from the
    ///       <c>~Well</c>/<c>~W</c> section, the curve mnemonics and units
    ///       from the <c>~Curve</c>/<c>~C</c> section, and derive the
    ///       resulting NULL marker set.</li>
    /// </ol>
    ///
    /// <para><paramref name="cancellationToken"/> is checked at the start,
    /// before the curve section is read, and once per section during the
    /// metadata walk.</para>
    /// </summary>
    public static LasPresetResult Apply(
        IReadOnlyList<LasSection> sections,
        NullMarkerSet baseline,
        CancellationToken cancellationToken = default)
    {
        // Checked before counting data sections so a pre-cancelled token throws instead of a
        // format error.
        cancellationToken.ThrowIfCancellationRequested();
        var dataSections = sections.Where(IsDataSection).ToList();
        if (dataSections.Count == 0)
        {
            throw new InvalidDataException("LAS file has no ~A / ~ASCII data section.");
        }
        // Only one data block is accepted; reporting the count helps tell a multi-block file from
        // one stray duplicate header.
        if (dataSections.Count > 1)
        {
            // Multi-data-section splitting is not implemented. Single-section
            // only.
            throw new NotSupportedException(
                "LAS 3.0 multi-data-section files are not supported in v1. " +
                $"Found {dataSections.Count} data sections.");
        }

        // Only the first ~Well/~W section is read; later duplicates reach only the free-form
        // metadata.
        var wellMnemonics = ParseMnemonicSection(
            sections.FirstOrDefault(IsWellSection));

        cancellationToken.ThrowIfCancellationRequested();
        var (curveMnemonics, curveUnits) = ParseCurveSection(
            sections.FirstOrDefault(IsCurveSection));

        // Operator-supplied ~Well NULL. value, if present, is added to the
        // baseline as the operator's *input* sentinel. See the class summary.
        NullMarkerSet resolvedNulls = baseline;
        // Stays null when the file declares no NULL line, so callers can tell "no declared marker"
        // from an empty one.
        string? nullToken = null;
        // Case-insensitive lookup, so "null" or "Null" mnemonics also count.
        if (wellMnemonics.TryGetValue("NULL", out var nullEntry))
        {
            // Extends the baseline rather than replacing it, so markers from the baseline still
            // apply.
            resolvedNulls = resolvedNulls.With(nullEntry);
            nullToken = nullEntry;
        }

        // Free-form metadata: walk every section's MnemonicLine entries
        // and lift them into LasMetadataEntry. The Version / Other sections
        // typically carry COMP / SPUD / LIC / PROV / SRVC / DATE metadata.
        // ~A / ~ASCII is skipped; all other sections, including ~Well and
        // ~Curve, ALSO appear in the free-form metadata list so consumers
        // can scan them.
        var freeformMetadata = new List<LasMetadataEntry>();
        foreach (var section in sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Data rows are skipped since numeric rows could otherwise match the mnemonic pattern.
            if (IsDataSection(section))
            {
                continue;
            }
            // The label is normalised only for exact-case aliases; "well" or "w" pass through
            // unchanged even though the section checks ignore case.
            freeformMetadata.AddRange(ParseSectionEntries(section, NormaliseSectionLabel(section.Name)));
        }

        return new LasPresetResult(
            WellMnemonics: wellMnemonics,
            MetadataEntries: freeformMetadata,
            CurveMnemonics: curveMnemonics,
            NullSet: resolvedNulls,
            DataSection: dataSections[0],
            NullMarker: nullToken,
            CurveUnits: curveUnits);
    }

    /// <summary>
    /// LAS files use multiple aliases per section name. Normalise to the
    /// canonical name so consumers can match against documented well-known
    /// categories (Version / Well / Curve / Parameter / Other).
    /// </summary>
    private static string NormaliseSectionLabel(string raw)
        => raw switch
        {
            "Version" or "V" => "Version",
            "Well" or "W" => "Well",
            "Curve" or "C" => "Curve",
            "Parameter" or "P" => "Parameter",
            "Other" or "O" => "Other",
            _ => raw,
        };

    /// <summary>
    /// Walks the body lines of a section and emits one <see cref="LasMetadataEntry"/>
    /// per parseable <see cref="MnemonicLine"/>. Lines that don't match the
    /// mnemonic shape are silently skipped (long descriptions, comments,
    /// continuation lines).
    /// </summary>
    private static IEnumerable<LasMetadataEntry> ParseSectionEntries(LasSection section, string sectionLabel)
    {
        foreach (var raw in section.Lines)
        {
            var match = MnemonicLine.Match(raw);
            if (!match.Success)
            {
                continue;
            }
            yield return new LasMetadataEntry(
                Section: sectionLabel,
                Mnemonic: match.Groups[1].Value.Trim(),
                Unit: match.Groups[2].Value.Trim(),
                Value: match.Groups[3].Value.Trim(),
                Description: match.Groups[4].Value.Trim());
        }
    }

    private static bool IsDataSection(LasSection s)
        => s.Name.Equals("A", StringComparison.OrdinalIgnoreCase)
        || s.Name.Equals("ASCII", StringComparison.OrdinalIgnoreCase);

    private static bool IsWellSection(LasSection s)
        => s.Name.Equals("Well", StringComparison.OrdinalIgnoreCase)
        || s.Name.Equals("W", StringComparison.OrdinalIgnoreCase);

    private static bool IsCurveSection(LasSection s)
        => s.Name.Equals("Curve", StringComparison.OrdinalIgnoreCase)
        || s.Name.Equals("C", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Later duplicate mnemonics overwrite earlier ones, so the last line for a mnemonic wins. A
    /// missing section yields an empty dictionary, never null.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseMnemonicSection(LasSection? section)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (section is null)
        {
            return result;
        }
        foreach (var raw in section.Lines)
        {
            var match = MnemonicLine.Match(raw);
            if (!match.Success)
            {
                continue;
            }
            var mnemonic = match.Groups[1].Value.Trim();
            var data = match.Groups[3].Value.Trim();
            // Only the data column is kept; units and description are dropped here.
            result[mnemonic] = data;
        }
        return result;
    }

    /// <summary>
    /// Walks the ~Curve section lines and returns mnemonics + raw unit
    /// strings in declaration order. Lines that don't match the
    /// <see cref="MnemonicLine"/> regex are silently skipped (header
    /// notes / continuation lines). The two lists are parallel —
    /// <c>CurveMnemonics[i]</c> corresponds to <c>CurveUnits[i]</c> — so
    /// downstream consumers that need a per-slot view can zip them.
    /// </summary>
    private static (IReadOnlyList<string> Mnemonics, IReadOnlyList<string> Units) ParseCurveSection(LasSection? section)
    {
        var mnemonics = new List<string>();
        var units = new List<string>();
        if (section is null)
        {
            return (mnemonics, units);
        }
        foreach (var raw in section.Lines)
        {
            var match = MnemonicLine.Match(raw);
            if (!match.Success)
            {
                continue;
            }
            mnemonics.Add(match.Groups[1].Value.Trim());
            // Curve section's UNITS column is e.g. "M", "CPS", or "-" when
            // unitless. Normalise the bare "-" sentinel to string.Empty so
            // consumers get an empty unit string rather than the literal "-".
            var unit = match.Groups[2].Value.Trim();
            // Only a bare "-" is mapped; "--" or "n/a" stay as written.
            units.Add(unit == "-" ? string.Empty : unit);
        }
        return (mnemonics, units);
    }
}
