namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Options for one CSV or LAS scan. Null overrides mean "detect"; <see cref="Default"/> is the
/// starting point that callers adjust with <c>with</c>.
/// </summary>
public sealed record ScanOptions
{
    public static ScanOptions Default { get; } = new();

    public string FilePath { get; init; } = "";
    public bool LasPreset { get; init; }
    public char? OverrideDelimiter { get; init; }
    public char Quote { get; init; } = '"';
    public char DecimalSeparator { get; init; } = '.';
    public string CommentPrefix { get; init; } = "#";
    public RowOverride HeaderRowOverride { get; init; } = RowOverride.Auto;
    public RowOverride UnitRowOverride { get; init; } = RowOverride.Auto;
    public int? FirstDataRowOverride { get; init; }
    public int? LastDataRowOverride { get; init; }
    public int? PreambleStartRow { get; init; }
    public int? PreambleStopRow { get; init; }
    /// <summary>Key/value separator of the preamble rows; null splits them by column.</summary>
    public string? PreambleKvSeparator { get; init; }
    /// <summary>Caps the rows read; null scans the whole file.</summary>
    public int? MaxScanRows { get; init; }
}
