using ArcGIS.Core.Data;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Recognises a free-standing Z-bearing log feature class with no LOCA
/// sibling and no wells cluster. The canonical example is
/// <c>CPT_Temp_Logs</c> in Wells.gdb: one log feature class, no parent
/// point layer, well-head XY chosen by the user at run time.
/// </summary>
public sealed class DirectLogDependencyResolver : IAdjustZDependencyResolver
{
    public ResolvedAdjustZInput? TryResolve(string inputFcPath)
    {
        var (gdbPath, fcName) = AgsDependencyResolver.SplitGdbPath(inputFcPath);

        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));

        // The HasZ check filters out non-log tables before we
        // expose them as a direct-log choice.
        FeatureClassDefinition def;
        // Any failure to read a feature-class definition, such as a missing name or a standalone
        // table, means this resolver declines, so the factory falls through to null.
        try
        {
            def = gdb.GetDefinition<FeatureClassDefinition>(fcName);
        }
        catch
        {
            return null;
        }
        using (def)
        {
            if (!def.HasZ())
                return null;
        }

        // The list is built at once so the companion enumerator and its geodatabase handle are
        // released before the result is returned.
        var companions = CompanionDiscovery.DiscoverCompanions(gdbPath, fcName).ToList();

        // The input comes first and is also the only class rewritten; companions are listed as
        // related items but not moved.
        var allItems = new List<RelatedItem> { new(inputFcPath, RelatedItemKind.FeatureClass) };
        allItems.AddRange(companions);

        return new ResolvedAdjustZInput(
            Description: $"Standalone log feature class ({fcName})",
            ItemsToCopy: allItems,
            AdjustmentTargets: new[] { inputFcPath },
            WellheadSource: new WellheadByRowXY(),
            RelationshipClass: null);
    }
}
