using System.Globalization;

namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Resolves a single horizontal-location coordinate (X or Y) for a LAS
/// import, given the user's picker selection (a well-mnemonic from the
/// <c>~Well Information Section</c> or a sentinel) plus the manual
/// override text.
/// </summary>
public static class CoordinateResolver
{
    /// <summary>Picker entry that switches the matching box to manual mode.</summary>
    public const string ManualSentinel = "<Manual>";

    /// <summary>
    /// Resolves the axis coordinate the user wants the import to stamp.
    /// </summary>
    /// <param name="selection">
    /// The picker's current selection. May be <c>null</c>/empty (lets
    /// the caller fall through to its own default), a known
    /// <c>~Well Information Section</c> mnemonic, or
    /// <see cref="ManualSentinel"/>.
    /// </param>
    /// <param name="manualText">
    /// The matching manual-entry textbox's text. Parsed with
    /// <see cref="CultureInfo.InvariantCulture"/> when its picker is on
    /// <see cref="ManualSentinel"/>; ignored otherwise.
    /// </param>
    /// <returns>
    /// The numeric coordinate, or <c>null</c> when no candidate is
    /// available: empty selection, selection mnemonic not present in
    /// <paramref name="wellMnemonics"/>, or manual mode with empty /
    /// non-numeric text. Callers fall through to their own default
    /// (centroid for X/Y) on null.
    /// </returns>
    public static double? Resolve(
        string? selection,
        string? manualText,
        IReadOnlyDictionary<string, string> wellMnemonics)
    {
        // Null or empty selection returns null before any lookup, so the caller's own default (the
        // centroid) applies.
        if (string.IsNullOrEmpty(selection)) return null;
        // Manual mode reads only the textbox and never consults the mnemonics, even if the textbox
        // is empty; empty text yields null.
        if (selection == ManualSentinel) return TryParseInvariant(manualText);
        // Key matching here uses whatever comparer the dictionary was built with; this method
        // applies no case folding of its own.
        return wellMnemonics.TryGetValue(selection, out var raw) ? TryParseInvariant(raw) : null;
    }

    /// <summary>
    /// Parses invariant-culture floats, allowing leading and trailing
    /// whitespace.
    /// </summary>
    private static double? TryParseInvariant(string? text)
    {
        // NumberStyles.Float accepts surrounding whitespace, a leading sign, a decimal point and
        // an exponent, but not thousands separators, so "1,234.5" gives null. A null text also
        // yields null.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
             ? v
             : (double?)null;
    }
}
