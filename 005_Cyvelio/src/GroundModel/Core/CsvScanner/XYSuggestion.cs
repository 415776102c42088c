namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Suggested indices for default XY and optional Z (spec 5.3).
/// </summary>
public sealed record XYSuggestion(int? XIndex, int? YIndex, int? ZIndex = null);
