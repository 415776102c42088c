/*
 * Immutable value record pairing a path string with its RelatedItemKind.
 */
namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public sealed record RelatedItem(string Path, RelatedItemKind Kind);
