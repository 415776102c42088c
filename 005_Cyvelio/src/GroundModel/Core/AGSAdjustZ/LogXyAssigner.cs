using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Assigns the XY shape of a log to a supplied coordinate, preserving Z and M.
/// Used by the Standalone well-head mode, where the user provides the well
/// position directly instead of matching it against a LOCA table.
/// </summary>
public sealed class LogXyAssigner
{
    private readonly IFeatureClassEditor _editor;

    public LogXyAssigner(IFeatureClassEditor editor)
    {
        _editor = editor;
    }

    /// <summary>
    /// Move every row of <paramref name="fcPath"/> to (<paramref name="x"/>,
    /// <paramref name="y"/>), keeping Z (and M) in place. Handles point and
    /// multipoint geometry; skips other geometry types with a warning.
    /// </summary>
    public IReadOnlyList<AdjustZWarning> AssignXy(string fcPath, double x, double y,
        CancellationToken ct)
    {
        var warnings = new List<AdjustZWarning>();
        // Z comes from the class metadata while M comes from the row context; both only choose
        // which overload MovePoint uses.
        var meta = _editor.GetMetadata(fcPath);

        _editor.RewriteGeometry(
            fcPath: fcPath,
            readFields: Array.Empty<string>(),
            rewriteFn: ctx =>
            {
                var geom = ctx.CurrentShape;
                switch (geom)
                {
                    case MapPoint pt:
                        return MovePoint(pt, x, y, meta.HasZ, ctx.HasM);

                    case Multipoint mp:
                        return MultipointBuilderEx.CreateMultipoint(
                            mp.Points.Select(p => MovePoint(p, x, y, meta.HasZ, ctx.HasM)).ToList(),
                            mp.SpatialReference);

                    default:
                        // The warning list is captured by the lambda and filled during the edit
                        // pass, so it is complete only after RewriteGeometry returns.
                        warnings.Add(new AdjustZWarning(null,
                            $"{FcName(fcPath)}: unsupported geometry type {ctx.CurrentShape?.GetType().Name ?? "null"}, skipping row"));
                        // Returning null makes the editor skip this row, so unsupported shapes
                        // keep their old position.
                        return null;
                }
            },
            ct: ct);

        return warnings;
    }

    /// <summary>
    /// Only X and Y change. For example (10, 20, Z=-5, M=3) moved to (100, 200) becomes (100, 200,
    /// Z=-5, M=3) when the class has both Z and M.
    /// </summary>
    private static MapPoint MovePoint(MapPoint pt, double x, double y, bool hasZ, bool hasM)
    {
        if (hasZ && hasM)
            return MapPointBuilderEx.CreateMapPoint(x, y, pt.Z, pt.M, pt.SpatialReference);
        if (hasZ)
            return MapPointBuilderEx.CreateMapPoint(x, y, pt.Z, pt.SpatialReference);
        // With neither Z nor M, or with M but no Z, the point comes out 2D and any M value is
        // lost.
        return MapPointBuilderEx.CreateMapPoint(x, y, pt.SpatialReference);
    }

    private static string FcName(string fcPath) => Path.GetFileName(fcPath);
}
