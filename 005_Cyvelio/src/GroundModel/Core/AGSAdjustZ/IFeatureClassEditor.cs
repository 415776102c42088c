using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Read/write access to a feature class addressed by its full path
/// (gdb path + "/" + name). Keeping this behind an interface lets the
/// assigner logic be exercised without a live ArcGIS geodatabase.
/// </summary>
public interface IFeatureClassEditor
{
    /// <summary>Metadata for a feature-class address (throws if it cannot be opened).</summary>
    FcMetadata GetMetadata(string fcPath);

    /// <summary>Snapshot of LOCA rows used for proximity matching (Assigner only).</summary>
    IEnumerable<LocaRowSnapshot> ReadLocaRows(string locaFcPath);

    /// <summary>
    /// Subset of <paramref name="candidateFieldNames"/> that have at least
    /// one non-null value in the table. Order is preserved from the input.
    /// </summary>
    IReadOnlyList<string> GetFieldsWithAnyValue(string fcPath,
        IReadOnlyList<string> candidateFieldNames);

    /// <summary>
    /// Open an edit session, iterate every row, hand off to
    /// <paramref name="rewriteFn"/>, store the result, close, commit.
    /// </summary>
    void RewriteGeometry(string fcPath,
        IReadOnlyList<string> readFields,
        Func<RowContext, Geometry?> rewriteFn,
        CancellationToken ct);
}

/// <summary>Row context handed to <see cref="IFeatureClassEditor.RewriteGeometry"/> consumers.</summary>
public sealed record RowContext(
    IReadOnlyDictionary<string, object?> FieldValues,
    Geometry? CurrentShape,
    bool HasM);

/// <summary>
/// Name and nullability only; the depth-column classifier filters on IsNullable, so a non-nullable
/// depth field is never offered.
/// </summary>
public sealed record FieldInfo(string Name, bool IsNullable);

/// <summary>Metadata read off a feature-class table.</summary>
public sealed record FcMetadata(
    IReadOnlyList<FieldInfo> Fields,
    bool HasZ,
    bool HasM,
    SpatialReference SR);

/// <summary>
/// X and Y come straight from the point shape; LocaId is an empty string when the LOCA_ID value is
/// null, never null itself.
/// </summary>
public sealed record LocaRowSnapshot(string LocaId, double X, double Y);
