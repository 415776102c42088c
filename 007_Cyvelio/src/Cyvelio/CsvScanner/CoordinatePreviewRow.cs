namespace Cyvelio.CsvScanner;

/// <summary>
/// Represents a row from a coordinate file in preview format
/// </summary>
public sealed record CoordinatePreviewRow(int Row, double X, double Y, double Z);
