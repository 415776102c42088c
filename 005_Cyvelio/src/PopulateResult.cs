namespace Cyvelio;

/// <summary>
///     Result of a populate run.
/// </summary>
/// <param name="Success">True when the populate completed without a fatal error.</param>
/// <param name="ErrorMessage">Populated when <see cref="Success" /> is false.</param>
/// <param name="Inserted">Rows written.</param>
/// <param name="SkippedDuplicate">Source rows not written because they were duplicates.</param>
/// <param name="SkippedBlank">Rows skipped because they were blank.</param>
/// <param name="SourceTotal">Total rows read from the source.</param>
public sealed record PopulateResult(
    bool Success,
    string ErrorMessage,
    int Inserted,
    int SkippedDuplicate,
    int SkippedBlank,
    int SourceTotal);
