using System.Collections.Generic;

namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// What the prescan read for one log feature class: its companion table (null when none was found)
/// and that table's entries or read error, its feature count, and the X/Y/Z of its first point
/// (null when no point could be read).
/// </summary>
public sealed record FcScanData(
    string FcName,
    CompanionRef Companion,
    string CompanionError,
    IReadOnlyList<CompanionEntry> Entries,
    IReadOnlyList<string> DuplicateKeys,
    long FeatureCount,
    double? FirstX,
    double? FirstY,
    double? FirstZ);
