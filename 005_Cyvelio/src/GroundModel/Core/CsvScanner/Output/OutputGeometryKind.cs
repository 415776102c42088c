namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// Geometry primitive a target feature class may be created with.
/// </summary>
public enum OutputGeometryKind
{
    /// <summary>
    /// Separate from GeometryKind: that enum says which coordinates a row has, while this one names
    /// the shape to create.
    /// </summary>
    Points,
    Multipoint,
    Polyline,
    Polygon,
}
