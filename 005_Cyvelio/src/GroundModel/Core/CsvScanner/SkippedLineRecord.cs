namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Records one skipped file line, with the column index involved and a reason.
/// </summary>
public sealed record SkippedLineRecord(int FileLine, int ColumnIndex, string Reason);
