using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.TextFormatting;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Estimated outcome of running <see cref="CsvScanResult.BuildImportFeatureSetAsync"/> for the
/// current settings — what an "import now" pass will produce, without actually creating anything.
/// Counts are best-effort estimates computed from the preview page; on incremental scans whose
/// stored cache is currently stale (a sibling CSV has changed), <see cref="IsEstimate"/> is set
/// and <see cref="SettingsValid"/> is forced to false.
/// </summary>
public sealed record ImportPrediction(
    bool SettingsValid,
    string? SettingsIssue,
    int RowsToImport,
    int RowsSkippedBadGeometry,
    int RowsSkippedByAction)
{
    /// <summary>
    /// True when the scan is an incremental refresh whose stored cache this result is not part
    /// of — the prediction can't be completed against the current settings/cache combination
    /// without re-scanning. UI should disable "Add to Map" when this is true.
    /// </summary>
    public bool IsEstimate { get; init; }
};
