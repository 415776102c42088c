using ArcGIS.Core.Data;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Recognises a wells cluster (a point layer with a <c>_Logs</c> linker FC,
/// most ubiquitously <c>Wells.gdb/Wells</c>) and resolves its dependencies.
/// </summary>
/// <remarks>
/// The cluster's linker lists every log feature class that should share the
/// point layer's well-head XY at write time. Parent and linker are keyed on
/// the <c>WellId</c> field.
/// </remarks>
public sealed class WellsClusterDependencyResolver : IAdjustZDependencyResolver
{
    public ResolvedAdjustZInput? TryResolve(string inputFcPath)
    {
        var (gdbPath, fcName) = AgsDependencyResolver.SplitGdbPath(inputFcPath);
        var linkerName = fcName + "_Logs";
        var linkerPath = $"{gdbPath}/{linkerName}";

        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));

        // With no <name>_Logs class this input is not a cluster, and null lets the factory try the
        // next resolver.
        if (!FcExists(gdb, linkerName)) return null;

        // Names in the linker that do not exist as feature classes are dropped quietly rather than
        // failing the whole resolve.
        var rawLogFcPaths = ReadDistinctFeatureClassNames(gdb, linkerName)
            .Where(n => FcExists(gdb, n))
            .Select(n => $"{gdbPath}/{n}")
            .ToList();

        // The origin class is the input's own name, so the relationship name is, for example,
        // Wells_Wells_Logs for an input named Wells.
        var parentKeyValue = fcName;

        // Companions are found for each log class, not for the parent or the linker.
        var logCompanions = rawLogFcPaths.SelectMany(p =>
            CompanionDiscovery.DiscoverCompanions(gdbPath, Path.GetFileName(p))).ToList();

        var allItems = new List<RelatedItem>
        {
            new(inputFcPath, RelatedItemKind.FeatureClass),
            new(linkerPath,  RelatedItemKind.FeatureClass),
        };
        allItems.AddRange(rawLogFcPaths.Select(p => new RelatedItem(p, RelatedItemKind.FeatureClass)));
        allItems.AddRange(logCompanions);

        var rel = new RelationshipClassSpec(
            Name: parentKeyValue + "_" + linkerName,
            OriginFcName: parentKeyValue,
            DestinationFcName: linkerName,
            OriginKeyField: "WellId",
            DestinationKeyField: "WellId");

        return new ResolvedAdjustZInput(
            Description: $"Wells cluster ({rawLogFcPaths.Count} log feature classes)",
            ItemsToCopy: allItems,
            AdjustmentTargets: rawLogFcPaths,
            WellheadSource: new WellheadByField(inputFcPath, "WellId"),
            RelationshipClass: rel);
    }

    private static bool FcExists(Geodatabase gdb, string name)
    {
        try
        {
            using var _ = gdb.GetDefinition<FeatureClassDefinition>(name);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Distinct values of the linker's <c>FeatureClass</c> column.
    /// </summary>
    private static IReadOnlyList<string> ReadDistinctFeatureClassNames(
        Geodatabase gdb, string linkerFcName)
    {
        // Matching ignores case, so "LB03" and "lb03" in the linker count as one log class, and
        // the first spelling seen is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var fc = gdb.OpenDataset<FeatureClass>(linkerFcName);
        // A recycling cursor is enough here because each value is turned into a string before the
        // next row is read.
        using var cursor = fc.Search(new QueryFilter { SubFields = "FeatureClass" }, true);
        while (cursor.MoveNext())
        {
            using var row = cursor.Current;
            var v = row["FeatureClass"]?.ToString();
            if (!string.IsNullOrEmpty(v)) seen.Add(v);
        }
        return seen.ToList();
    }
}
