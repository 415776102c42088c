namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// Class describes general geometry kind: none, XY, X,Y and Z.
/// </summary>
public enum GeometryKind
{
    None,
    XY,
    XYZ,
    /// <summary>
    /// ZOnly carries a height value with no X or Y.
    /// </summary>
    ZOnly,
}
