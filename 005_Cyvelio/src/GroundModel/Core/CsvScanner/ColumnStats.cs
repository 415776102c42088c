using System.Runtime.CompilerServices;
using System.Windows.Media.TextFormatting;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Per-column statistics for a preview, intended to drive UI hints (e.g. "5 unique values" so the
/// user knows what they might want to map a column to). All numeric-specific members are null when
/// the column holds non-numeric data.
/// </summary>
public sealed record ColumnStats(
    double? Min,
    double? Max,
    double? Mean,
    int NullCount,
    int UniqueCount);
