using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Row context handed to the geometry-rewrite callback in
/// <see cref="IFeatureClassEditor.RewriteGeometry"/>. Carries the current geometry plus
/// the raw attribute values joined in by OID.
/// </summary>
public sealed record RowContext(
    ulong                             Oid,
    Geometry?                         CurrentGeometry,
    IReadOnlyDictionary<string, object?> CurrentAttributes);

/// <summary>
/// Tells ICopyWorker.CopyAsync whether the source is a feature class or a table.
/// </summary>
public enum RelatedItemKind
{
    FeatureClass,
    Table,
}
