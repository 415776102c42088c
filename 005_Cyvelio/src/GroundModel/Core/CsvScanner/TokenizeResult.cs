using Cyvelio.GroundModel.Core.CsvScanner.Presentation;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Outcome of splitting one physical line into cells.
/// </summary>
/// <param name="Tokens">Cells in order.</param>
/// <param name="Unbalanced">True when the line contains an odd number of <see cref="ScannerConstants.QuoteChar"/>.</param>
public sealed record TokenizeResult(IReadOnlyList<string> Tokens, bool Unbalanced);
