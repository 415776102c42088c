/*
 * Records one flagged cell by file line and column, with its reason and suggested action.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner;

public sealed record Anomaly(
    int FileLine,
    int ColumnIndex,
    string OriginalRawValue,
    FlagReason Reason,
    AnomalyAction SuggestedAction);
