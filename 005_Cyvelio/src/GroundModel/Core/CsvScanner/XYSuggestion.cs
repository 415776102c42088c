namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Suggested indices for default XY and optional Z.
/// </summary>
public sealed record XYSuggestion(int? XIndex, int? YIndex, int? ZIndex = null);
