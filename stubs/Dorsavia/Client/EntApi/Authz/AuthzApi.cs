// Stand-in for the older Dorsavia client SDK's licence server API (Dorsavia.Client.EntApi.Authz
// AuthzApi, ResponseType, ConsumptionMode), written from DukeLicenseManager (check, consume and
// release of licensed items) and EntApiClient (ComputerId). The licence server is not here: it
// refuses.
using System.Security.Authentication;

namespace Dorsavia.Client.EntApi.Authz;

public enum ResponseType
{
    JWT,
}

public enum ConsumptionMode
{
    Cache,
}

public class AuthzApi
{
    public string ComputerId { get; set; }

    /// <summary>
    /// Always throws: no licensed item is checked out here.
    /// </summary>
    public Task<IList<AuthorizationDecision>> CheckOrConsumeAsync(List<string> items, bool dryRun, ResponseType responseType, ConsumptionMode consumptionMode, CancellationToken? cancellationToken)
        => throw new AuthenticationException("Licence checkout refused: the older client SDK's licence server is not here.");

    /// <summary>
    /// Always throws: no seat is held to give back.
    /// </summary>
    public Task ReleaseLicenseAsync(string jti, ResponseType responseType)
        => throw new AuthenticationException("Licence release refused: the older client SDK's licence server is not here.");
}
