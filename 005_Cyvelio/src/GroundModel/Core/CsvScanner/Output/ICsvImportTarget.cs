namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// progress is nullable, so implementations must check it before reporting.
/// </summary>
public interface ICsvImportTarget
{
    /// <summary>
    /// Writes a full scanned CSV (header + all data rows) into the target.
    /// </summary>
    Task<ImportResult> WriteAsync(
        ScanResult scan,
        FieldMap fieldMap,
        GeometryConfig geometry,
        ImportOptions options,
        IProgress<ImportProgress>? progress,
        CancellationToken ct);
}
