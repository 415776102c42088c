/*
 * Immutable records group LAS header entries, named sections of raw text lines and picker items,
 * and LasPresetResult bundles these with mnemonic lists and null-marker settings.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

// ReSharper disable CheckNamespace — 명명 규칙: 루트 네임스페이스 강제 일치 비활성화

namespace Cyvelio.GroundModel.Core.CsvScanner.Las;

public sealed record LasMetadataEntry(string Section, string Mnemonic, string Unit, string Value, string Description);

/// <summary>
/// NullMarker and CurveUnits default to null when left out, so code reading this result must handle
/// their absence.
/// </summary>
public sealed record LasPresetResult(
    IReadOnlyDictionary<string, string> WellMnemonics,
    IReadOnlyList<LasMetadataEntry> MetadataEntries,
    IReadOnlyList<string> CurveMnemonics,
    NullMarkerSet NullSet,
    LasSection DataSection,
    string? NullMarker = null,
    IReadOnlyList<string>? CurveUnits = null);

public sealed record LasSection(string Name, IReadOnlyList<string> Lines);

public sealed record MnemonicPickerItem(string Mnemonic, string Display);
