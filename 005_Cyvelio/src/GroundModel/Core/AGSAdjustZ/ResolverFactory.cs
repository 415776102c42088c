namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Picks the first <see cref="IAdjustZDependencyResolver"/> that recognises
/// the input path. Order matters: the AGS resolver is consulted first
/// (it requires a LOCA sibling), preserving today's AGS-only behaviour;
/// the wells-cluster resolver follows; the direct log resolver runs last
/// and only fires when the LOCA and wells-cluster sibling checks both miss
/// (so AGS and cluster inputs never reach it).
/// </summary>
public sealed class ResolverFactory
{
    /// <summary>
    /// Order decides which resolver wins. The direct resolver accepts any Z-enabled feature class,
    /// so moving it earlier would take over inputs the other two would have resolved.
    /// </summary>
    private static readonly IAdjustZDependencyResolver[] s_resolvers =
    {
        new AgsDependencyResolver(),
        new WellsClusterDependencyResolver(),
        new DirectLogDependencyResolver(),
    };

    /// <summary>
    /// Resolve <paramref name="inputFcPath"/> against the registered resolvers.
    /// Returns null if no resolver recognises the input.
    /// </summary>
    public ResolvedAdjustZInput? Resolve(string inputFcPath)
        => s_resolvers
            .Select(r => r.TryResolve(inputFcPath))
            .FirstOrDefault(x => x is not null);
}
