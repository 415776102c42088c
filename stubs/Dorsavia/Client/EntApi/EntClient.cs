// Stand-in for the older Dorsavia client SDK's enterprise client (Dorsavia.Client.EntApi.EntClient),
// written from DukeLicenseManager: browser sign-in, the sign-in state and its serializer, and the
// licence server API. The sign-in service is not here: it refuses.
using System.Security.Authentication;
using Dorsavia.Client.Authorization;
using Dorsavia.Client.DefaultBrowser.Config;

namespace Dorsavia.Client.EntApi;

public class EntClient : BaseClient<DefaultBrowserAuthorizationCodeGrantConfig>
{
    public AuthorizationSerializer AuthorizationSerializer { get; } = new();

    public bool IsAuthorized() => false;

    /// <summary>
    /// Never signed in: nothing to clear.
    /// </summary>
    public void ClearAuthorization()
    {
    }

    /// <summary>
    /// Always throws: the browser sign-in is refused.
    /// </summary>
    public Task Authorize(CancellationToken cancellationToken)
        => throw new AuthenticationException("Sign-in refused: the older client SDK's sign-in service is not here.");
}
