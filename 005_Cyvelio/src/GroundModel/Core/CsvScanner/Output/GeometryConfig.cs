namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// App-managed geometry mapping to the current viewable columns.
/// </summary>
/// <param name="Kind">How geometry is interpreted on import/export.</param>
/// <param name="XColumnIndex">0-based column for horizontal X.</param>
/// <param name="YColumnIndex">0-based column for horizontal Y.</param>
/// <param name="ZColumnIndex">0-based Z column.</param>
/// <param name="FlipZSign">If true, negate surfaced Z.</param>
/// <param name="SpatialReferenceWkid">Advisory WKID.</param>
/// <param name="VerticalDomain">Unit domain of the coordinates.</param>
/// <param name="ZUnit">Unit of the Z values.</param>
/// <param name="ElevationOffset">Offset applied to Z.</param>
/// <param name="OutputGeometryKind">Writer geometry kind.</param>
/// <param name="GroupByColumnIndex">Optional grouping column.</param>
public sealed record GeometryConfig(
    GeometryKind Kind,
    int? XColumnIndex,
    int? YColumnIndex,
    int? ZColumnIndex,
    bool FlipZSign,
    string? SpatialReferenceWkid,
    UnitDimension VerticalDomain,
    ZUnit ZUnit,
    double ElevationOffset = 0,
    OutputGeometryKind OutputGeometryKind = OutputGeometryKind.Points,
    int? GroupByColumnIndex = null);
