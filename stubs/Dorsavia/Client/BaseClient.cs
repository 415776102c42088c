// Stand-in for the older Dorsavia client SDK's client base (Dorsavia.Client.BaseClient), written from
// its subclasses EntApiClient (007_Cyvelio/src/Dorsavia/Client) and EntClient and from
// DukeLicenseManager, which use its settings, sign-in and licence server API.
using Dorsavia.Client.Authorization;
using Dorsavia.Client.Config;
using Dorsavia.Client.EntApi.Authz;

namespace Dorsavia.Client;

public class BaseClient<TConfig> where TConfig : OAuthConfig
{
    private AuthzApi _authzApi;

    public TConfig OAuthConfig { get; init; }

    /// <summary>
    /// The licence server's authorization API (e.g. https://host/authz/). The stand-in has no
    /// built-in server: without this address the API cannot be had.
    /// </summary>
    public string AuthzApiUri { get; init; }

    /// <summary>
    /// The current sign-in; null when signed out.
    /// </summary>
    public AuthorizationInfo Authorization { get; internal set; }

    /// <summary>
    /// One API object per client, sending the current sign-in's access token.
    /// </summary>
    public AuthzApi AuthzApi
        => _authzApi ??= new AuthzApi(
            new Uri(AuthzApiUri ?? throw new InvalidOperationException("No licence server address (AuthzApiUri) is configured.")),
            OAuthConfig,
            () => Authorization?.AccessTokenResponse?.AccessToken);
}
