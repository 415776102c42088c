/*
 * A sealed, memberless record deriving from WellheadSource, so only its runtime type distinguishes
 * it from sibling sources.
 */
namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public sealed record WellheadByRowXY : WellheadSource
{
}
