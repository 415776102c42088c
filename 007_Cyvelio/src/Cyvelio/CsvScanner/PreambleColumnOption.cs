namespace Cyvelio.CsvScanner;

/// <summary>
/// One entry of the Preamble tab's key / value column pickers: a 0-based column index, or null for
/// "(none)", and its label.
/// </summary>
public sealed record PreambleColumnOption(int? Index, string Label);
