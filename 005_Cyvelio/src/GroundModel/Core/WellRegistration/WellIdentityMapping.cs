namespace Cyvelio.GroundModel.Core.WellRegistration;

/// <summary>
/// Which companion keys hold a log's well id and well name, for one companion kind. An empty key is
/// unbound.
/// </summary>
public sealed record WellIdentityMapping(string WellIdKey, string WellNameKey);
