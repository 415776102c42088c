namespace Cyvelio;

/// <summary>
/// Stores information about the reprojection requirements.
/// </summary>
/// <param name="NeedsReprojection">Value indicating whether reprojection is required.</param>
/// <param name="SourceCrs">The source coordinate reference system.</param>
/// <param name="TargetCrs">The target coordinate reference system.</param>
public sealed record ReprojectionInfo(bool NeedsReprojection, string? SourceCrs, string? TargetCrs);
