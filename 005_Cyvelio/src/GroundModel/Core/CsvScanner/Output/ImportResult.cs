namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// Outcome of one import. SkippedLines is not positional, so deconstruction yields only these five
/// values.
/// </summary>
public sealed record ImportResult(
    bool Success,
    string? FeatureClassPath,
    int RowsInserted,
    int RowsSkipped,
    string? ErrorMessage)
{
    /// <summary> Filled by Orchestrator. Default empty — Executor will not break
    /// if someone constructs ImportResult directly without this parameter. </summary>
    public IReadOnlyList<SkippedLineRecord> SkippedLines { get; init; }
        = Array.Empty<SkippedLineRecord>();
}
