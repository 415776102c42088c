namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Suffixes for the metadata-companion tables that can be discovered from a
/// <c>_Logs</c> parent.
/// </summary>
public static class MetadataCompanionSuffixes
{
    /// <summary>Companion feature class with per-run geometry, e.g. <c>LB03_sections</c>.</summary>
    public const string LasSectionsSuffix = "_sections";

    /// <summary>Companion table with header-level scalar metadata, e.g. <c>LB03_Metadata</c>.</summary>
    public const string CsvMetadataSuffix = "_Metadata";

    /// <summary>
    /// Companion discovery probes the suffixes in this order, so the _sections entry comes before
    /// _Metadata in the results.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { LasSectionsSuffix, CsvMetadataSuffix };
}
