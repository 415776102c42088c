namespace Cyvelio.CsvScanner;

/// <summary>
/// One entry of the Preamble tab's key/value separator picker: the separator, or null for the
/// column-based split, and its label.
/// </summary>
public sealed record PreambleKvSeparatorOption(string? Separator, string Label);
