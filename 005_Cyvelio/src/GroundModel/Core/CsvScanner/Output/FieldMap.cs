using Cyvelio.GroundModel.Core.CsvScanner.Exceptions;
using Cyvelio.GroundModel.Core.CsvScanner.Presentation;

namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// Maps output field indices to cell overrides and optional inserted values.
/// </summary>
/// <param name="CellOverrides">Per-cell actions keyed by 0-based cell index.</param>
/// <param name="InsertedValuesByCellLine">Inserted literal text keyed by cell index.</param>
public sealed record FieldMap(
    IReadOnlyDictionary<int, AnomalyAction> CellOverrides,
    IReadOnlyDictionary<int, string> InsertedValuesByCellLine);
