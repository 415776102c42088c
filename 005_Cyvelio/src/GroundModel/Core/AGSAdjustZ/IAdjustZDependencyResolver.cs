namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Resolves a raw-log input to its related items and metadata dependencies.
/// New resolvers (e.g. LAS) implement this interface and are wired into
/// <see cref="ResolverFactory"/>.
/// </summary>
internal interface IAdjustZDependencyResolver
{
    /// <summary>
    /// Returns the resolved input, or null if this resolver does not recognise
    /// the path (so the factory can try the next resolver).
    /// </summary>
    ResolvedAdjustZInput? TryResolve(string inputFcPath);
}
