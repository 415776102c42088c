using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Helpers that build and resolve the inline mnemonic pickers in the per-file Well places page.
/// Two pickers exist:
///   - a coordinate picker (Well Coordinates block) with a manual-entry option,
///   - a well-name picker (Well Information block) with a filename option.
/// Both pickers share the same underlying mnemonic list — only the trailing sentinel differs.
/// </summary>
public static class WellInfoPickerHelper
{
    /// <summary>
    /// All mnemonics from the Well Information block, formatted as "KEY = value".
    /// Used by both pickers as their data-driven portion (before sentinels are appended).
    /// Returns an empty list when no Well Information block exists.
    /// </summary>
    public static IReadOnlyList<MnemonicPickerItem> GetWellMnemonicItems(
        IReadOnlyDictionary<string, string> metadataBlock)
    {
        // A null or empty block yields the shared empty array rather than a new list, so callers
        // must not try to cast and mutate the result.
        if (metadataBlock == null || metadataBlock.Count == 0)
            return Array.Empty<MnemonicPickerItem>();

        return metadataBlock
            .Select(kv => new MnemonicPickerItem(kv.Key, kv.Key + " = " + kv.Value))
            .ToList();
    }

    /// <summary>
    /// Well Coordinates picker items: Well Information mnemonics followed by "&lt;Manual&gt;".
    /// The "&lt;Manual&gt;" option means the coordinates are entered manually instead of
    /// being taken from the file's mnemonics.
    /// </summary>
    public static IReadOnlyList<MnemonicPickerItem> GetCoordinatePickerItems(
        IReadOnlyDictionary<string, string> metadataBlock)
    {
        var mnemonicItems = GetWellMnemonicItems(metadataBlock);
        // The sentinel goes last, so an empty metadata block still leaves a one-item list holding
        // only "<Manual>".
        var sentinel = new MnemonicPickerItem("<Manual>", "<Manual>");
        return mnemonicItems.Append(sentinel).ToList();
    }

    /// <summary>
    /// Well Name picker items: Well Information mnemonics followed by "&lt;Filename&gt;".
    /// </summary>
    public static IReadOnlyList<MnemonicPickerItem> GetWellNamePickerItems(
        IReadOnlyDictionary<string, string> metadataBlock)
    {
        var mnemonicItems = GetWellMnemonicItems(metadataBlock);
        // This literal must match WellNameResolver.FilenameSentinel, or picking it resolves as an
        // ordinary mnemonic lookup and returns empty.
        var sentinel = new MnemonicPickerItem("<Filename>", "<Filename>");
        return mnemonicItems.Append(sentinel).ToList();
    }

    /// <summary>
    /// Elevation mnemonic picker. <c>entries</c> may be the full file metadata; only the Well
    /// and Parameter sections are surfaced, followed by the measured-depth and manual options.
    /// </summary>
    public static IReadOnlyList<MnemonicPickerItem> GetElevationMnemonicItems(
        IReadOnlyList<LasMetadataEntry> entries)
    {
        // Sections are matched by exact, case-sensitive name; entries from any other section never
        // appear in the picker.
        var fileItems = entries
            .Where(e => e.Section == "Well" || e.Section == "Parameter")
            .Select(e => new MnemonicPickerItem(e.Mnemonic, e.Mnemonic + " = " + e.Value));

        // These two literals are also checked in IsGenericElev, so renaming one here needs the
        // same change there.
        var sentinels = new[]
        {
            new MnemonicPickerItem("<Use measured depth>", "<Use measured depth>"),
            new MnemonicPickerItem("<Manual>", "<Manual>")
        };

        return fileItems.Concat(sentinels).ToList();
    }

    /// <summary>
    /// True only when the user picked the bare "ELEV" item AND that mnemonic's description
    /// doesn't identify the value as a known surface datum.
    /// </summary>
    public static bool IsGenericElev(
        string? elevationMnemonic,
        IReadOnlyList<LasMetadataEntry> entries)
    {
        if (string.IsNullOrEmpty(elevationMnemonic)) return false;
        if (elevationMnemonic == "<Use measured depth>") return false;
        if (elevationMnemonic == "<Manual>") return false;
        if (!string.Equals(elevationMnemonic, "ELEV", StringComparison.OrdinalIgnoreCase)) return false;

        // Only the first ELEV entry is examined, whichever section it came from.
        var elevEntry = entries.FirstOrDefault(e =>
            string.Equals(e.Mnemonic, "ELEV", StringComparison.OrdinalIgnoreCase));
        // An ELEV pick with no matching entry counts as generic, because nothing describes its
        // reference level.
        if (elevEntry == null) return true;

        // A null Description would throw here, so entries must carry a non-null description.
        var desc = elevEntry.Description.ToLowerInvariant();
        var datumKeywords = new[]
        {
            "kelly", "kb", "drill floor", "df", "ground", "gl",
            "rotary", "rt", "datum", "msl", "sea level", "mudline", "seabed"
        };
        // Matching is plain substring, so short keys such as "gl" or "df" also match inside longer
        // words; a description like "Elevation above ground" counts as a known datum.
        return !datumKeywords.Any(k => desc.Contains(k));
    }
}
