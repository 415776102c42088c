using System;
using System.Collections.Generic;
using System.IO;

namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

/// <summary>
/// Resolves the value of the well-name picker into a working wellName string:
///   - <c>&lt;Filename&gt;</c> — base name of the LAS file without extension.
///   - any mnemonic — look up its value in the wellMnemonics dictionary.
/// </summary>
public static class WellNameResolver
{
    /// <summary>Sentinel literal used by the well-name picker.</summary>
    public const string FilenameSentinel = "<Filename>";

    /// <summary>
    /// Resolves a picker selection into the working wellName; never returns null.
    /// Falls back to empty for missing-from-metadata mnemonics.
    /// </summary>
    public static string Resolve(
        string? selection,
        IReadOnlyDictionary<string, string> wellMnemonics,
        string filePath)
    {
        if (string.IsNullOrEmpty(selection))
            return string.Empty;

        // The comparison is exact and case-sensitive, so "<filename>" falls through to the
        // mnemonic lookup.
        if (selection == FilenameSentinel)
            return Path.GetFileNameWithoutExtension(filePath) ?? string.Empty;

        // Whitespace-only values count as missing; a found value is trimmed, so " WELL-1 " becomes
        // "WELL-1".
        if (wellMnemonics.TryGetValue(selection, out var value) && !string.IsNullOrWhiteSpace(value))
            return value.Trim();

        return string.Empty;
    }
}
