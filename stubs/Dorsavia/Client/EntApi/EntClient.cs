// Stand-in for the older Dorsavia client SDK's enterprise client (Dorsavia.Client.EntApi.EntClient),
// written from DukeLicenseManager: browser sign-in, the sign-in state and its serializer, and the
// licence server API.
using Dorsavia.Client.Authorization;
using Dorsavia.Client.DefaultBrowser;
using Dorsavia.Client.DefaultBrowser.Config;

namespace Dorsavia.Client.EntApi;

public class EntClient : BaseClient<DefaultBrowserAuthorizationCodeGrantConfig>
{
    public EntClient()
    {
        AuthorizationSerializer = new AuthorizationSerializer(this);
    }

    public AuthorizationSerializer AuthorizationSerializer { get; }

    /// <summary>
    /// Signed in with an identity token that has not expired.
    /// </summary>
    public bool IsAuthorized()
        => Authorization?.AccessTokenResponse?.IDTokenObject is { } idToken
           && DateTimeOffset.FromUnixTimeSeconds(idToken.Expiry) > DateTimeOffset.UtcNow;

    public void ClearAuthorization()
    {
        Authorization = null;
    }

    /// <summary>
    /// Signs in through the user's default browser; a refused or cancelled sign-in throws and leaves
    /// the client signed out.
    /// </summary>
    public async Task Authorize(CancellationToken cancellationToken)
    {
        var json = await DefaultBrowserAuthorizationCodeGrant.RequestTokenAsync(OAuthConfig, cancellationToken).ConfigureAwait(false);
        Authorization = new AuthorizationInfo
        {
            AccessTokenResponse = AccessTokenResponse.FromJsonStringResponse(json, OAuthConfig.SignerKey),
        };
    }
}
