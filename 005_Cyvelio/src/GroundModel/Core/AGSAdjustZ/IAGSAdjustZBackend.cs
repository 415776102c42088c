using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Abstraction over the ArcGIS Pro data store.
/// </summary>
public interface IAdjustZDependencyResolver
{
    ResolvedAdjustZInput TryResolve(string inputFcPath);
}

/// <summary>
/// Writes the companion copies + Z-enabled clone.
/// </summary>
public interface ICopyWorker
{
    /// <summary>
    /// One call serves both feature classes and tables; kind says which one sourcePath is.
    /// overwrite decides whether an existing destinationPath may be replaced.
    /// </summary>
    Task<string> CopyAsync(string sourcePath, string destinationPath, RelatedItemKind kind, bool overwrite, CancellationToken ct);
    /// <summary>
    /// Feature classes are given by name, not path, and the relationship class goes into
    /// targetGdbPath. The two key fields are the ones matched to link origin rows to destination
    /// rows.
    /// </summary>
    Task<string> EnsureRelationshipClassAsync(string targetGdbPath, string relationshipClassName,
        string originFcName, string destinationFcName, string originKeyField, string destinationKeyField, CancellationToken ct);
}

/// <summary>
/// Low-level read/write surface over feature classes.
/// </summary>
public interface IFeatureClassEditor
{
    /// <summary>
    /// Read geometry type + SR + field names from the FC.
    /// </summary>
    FcMetadata GetMetadata(string fcPath);

    /// <summary>
    /// Stream the LOCA rows from a LOCA FC.
    /// </summary>
    IEnumerable<LocaRowSnapshot> ReadLocaRows(string locaFcPath);

    /// <summary>
    /// From the provided candidate field names, returns the subset that contains at
    /// least one non-null value in the given FC.
    /// </summary>
    IReadOnlyList<string> GetFieldsWithAnyValue(string fcPath, IReadOnlyList<string> candidateFieldNames);

    /// <summary>
    /// Stream every row's geometry. <paramref name="rewriteFn"/> returns a new geometry,
    /// or null to leave the row untouched.
    /// <paramref name="readFields"/> is the set of FC fields the caller needs in the
    /// rewrite callback.
    /// </summary>
    void RewriteGeometry(string fcPath, IReadOnlyList<string> readFields, Func<RowContext, Geometry?> rewriteFn, CancellationToken ct);

    /// <summary>
    /// Stream (key, X, Y) for every row, keyed by <paramref name="keyField"/>.
    /// </summary>
    IEnumerable<(string Key, double X, double Y)> ReadKeyedXYRows(string fcPath, string keyField);

    /// <summary>
    /// Stream (X, Y) for every row.
    /// </summary>
    IEnumerable<(double X, double Y)> ReadAllRowXY(string fcPath);
}
