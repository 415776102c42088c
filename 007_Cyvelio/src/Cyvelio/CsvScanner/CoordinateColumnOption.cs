namespace Cyvelio.CsvScanner;

/// <summary>
/// One entry of the X / Y / Z coordinate pickers: the encoded choice (a column, Manual or None) and
/// its label.
/// </summary>
public sealed record CoordinateColumnOption(string Value, string Label);
