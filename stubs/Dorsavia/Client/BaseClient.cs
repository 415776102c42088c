// Stand-in for the older Dorsavia client SDK's client base (Dorsavia.Client.BaseClient), written from
// its subclasses EntApiClient (007_Cyvelio/src/Dorsavia/Client) and EntClient and from
// DukeLicenseManager, which use its settings, sign-in and licence server API. Never signed in.
using Dorsavia.Client.Authorization;
using Dorsavia.Client.Config;
using Dorsavia.Client.EntApi.Authz;

namespace Dorsavia.Client;

public class BaseClient<TConfig> where TConfig : OAuthConfig
{
    public TConfig OAuthConfig { get; init; }

    /// <summary>
    /// The current sign-in; always null, since no sign-in succeeds here.
    /// </summary>
    public AuthorizationInfo Authorization { get; }

    public AuthzApi AuthzApi { get; } = new();
}
