using ArcGIS.Core.Data;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Enumerates known metadata companions for a <c>_Logs</c> parent table —
/// tables named <c>&lt;parent&gt;{suffix}</c> for each suffix in
/// <see cref="MetadataCompanionSuffixes.All"/>. Returns only those that
/// actually exist in the geodatabase.
/// </summary>
internal static class CompanionDiscovery
{
    /// <summary>
    /// Lazily walk <see cref="MetadataCompanionSuffixes.All"/>, yielding a
    /// <see cref="RelatedItem"/> for each candidate name that resolves to a
    /// real dataset. The geodatabase handle is disposed when the enumeration
    /// completes (or the enumerator is disposed early).
    /// </summary>
    public static IEnumerable<RelatedItem> DiscoverCompanions(string gdbPath, string parentName)
    {
        // The handle stays open between yields, so a caller that stops enumerating without
        // disposing it keeps the geodatabase open.
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        foreach (var suffix in MetadataCompanionSuffixes.All)
        {
            var candidateName = parentName + suffix;
            // Probe through the GetDefinition API — works for both
            // feature classes and standalone tables.
            if (!TryGetDatasetKind(gdb, candidateName, out var kind))
                continue;
            yield return new RelatedItem($"{gdbPath}/{candidateName}", kind);
        }
    }

    private static bool TryGetDatasetKind(Geodatabase gdb, string name, out RelatedItemKind kind)
    {
        try
        {
            // The feature-class probe has to come first, because a table probe may also succeed
            // for a feature class and would report the wrong kind.
            using var _ = gdb.GetDefinition<FeatureClassDefinition>(name);
            kind = RelatedItemKind.FeatureClass;
            return true;
        }
        catch
        {
            // Not an FC — try Table next.
        }
        try
        {
            using var _ = gdb.GetDefinition<TableDefinition>(name);
            kind = RelatedItemKind.Table;
            return true;
        }
        catch
        {
            // The value set on failure is only there to satisfy the out parameter; callers check
            // the return value and ignore it.
            kind = RelatedItemKind.FeatureClass;
            return false;
        }
    }
}
