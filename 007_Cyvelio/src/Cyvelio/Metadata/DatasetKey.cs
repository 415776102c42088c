namespace Cyvelio.Metadata;

/// <summary>
/// Identity for a dataset row, keyed by its <c>LayerUri</c>.
/// </summary>
public record DatasetKey(string LayerUri);
