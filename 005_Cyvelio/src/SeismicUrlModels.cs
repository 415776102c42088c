namespace Cyvelio;

/// <summary>
/// Represents a seismic URL row.
/// </summary>
public sealed record SeismicUrlRow(long ObjectId, string Url);

/// <summary>
/// Represents a seismic URL update.
/// </summary>
public sealed record SeismicUrlUpdate(long ObjectId, string OriginalUrl, string NewUrl);
