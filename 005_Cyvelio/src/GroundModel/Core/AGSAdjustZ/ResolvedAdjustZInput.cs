/*
 * Bundles resolved AdjustZ input: a description, items to copy, adjustment target strings, a
 * WellheadSource and an optional RelationshipClassSpec.
 */
using System.Collections.Generic;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// RelationshipClass defaults to null, so callers may leave it out.
/// </summary>
public sealed record ResolvedAdjustZInput(
    string Description,
    IReadOnlyList<RelatedItem> ItemsToCopy,
    IReadOnlyList<string> AdjustmentTargets,
    WellheadSource WellheadSource,
    RelationshipClassSpec? RelationshipClass = null);
