/*
 * Abstract WellheadSource record; WellheadByField is a variant holding a path and a key field.
 */
namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public abstract record WellheadSource;

public sealed record WellheadByField(string FcPath, string KeyField) : WellheadSource;
