// Stand-in for the older Dorsavia client SDK's browser sign-in (Dorsavia.Client.DefaultBrowser),
// written from EntClient.Authorize's caller, DukeLicenseManager. The grant is built with
// Duende.IdentityModel; the redirect is caught by the SDK's localhost listener.
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using Dorsavia.Client.DefaultBrowser.Config;
using Dorsavia.Client.Util;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.Pkce;
using Duende.IdentityModel;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient.Browser;

namespace Dorsavia.Client.DefaultBrowser;

internal static class DefaultBrowserAuthorizationCodeGrant
{
    /// <summary>
    /// Opens the authorize page, waits for the redirect and trades its code at the token endpoint.
    /// Returns the token endpoint's JSON reply; a failed or forged redirect and a refused token
    /// request throw.
    /// </summary>
    internal static async Task<string> RequestTokenAsync(DefaultBrowserAuthorizationCodeGrantConfig config, CancellationToken cancellationToken)
    {
        var redirectUri = new Uri(config.RedirectUri);
        var state = CryptoRandom.CreateUniqueId();
        var verifier = config.UsePkce ? CryptoRandom.CreateUniqueId(32) : null;
        var challenge = verifier == null ? null : Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var authorizeUrl = new RequestUrl(config.AuthzUri).CreateAuthorizeUrl(
            clientId: config.ClientID,
            responseType: OidcConstants.ResponseTypes.Code,
            scope: config.Scope,
            redirectUri: config.RedirectUri,
            state: state,
            codeChallenge: challenge,
            codeChallengeMethod: challenge == null ? null : OidcConstants.CodeChallengeMethods.Sha256);

        BrowserResult result;
        using (var listener = new PkceLocalHostCallbackListener(redirectUri.Port, new SystemDefaultBrowser()))
        {
            result = await listener.InvokeAsync(new Uri(authorizeUrl), cancellationToken).ConfigureAwait(false);
        }
        if (result.ResultType != BrowserResultType.Success)
        {
            throw new AuthenticationException($"Sign-in failed: {result.Error}");
        }
        var reply = new AuthorizeResponse(result.Response);
        if (reply.IsError)
        {
            throw new AuthenticationException($"Sign-in failed: {reply.Error} {reply.ErrorDescription}".Trim());
        }
        if (reply.State != state)
        {
            throw new AuthenticationException("Sign-in failed: the redirect's state does not match the request's.");
        }

        using var httpClient = OAuthUtil.CreateHttpClient(config);
        var token = await httpClient.RequestAuthorizationCodeTokenAsync(new AuthorizationCodeTokenRequest
        {
            Address = config.TokenUri,
            ClientId = config.ClientID,
            ClientSecret = config.ClientSecret,
            Code = reply.Code,
            RedirectUri = config.RedirectUri,
            CodeVerifier = verifier,
        }, cancellationToken).ConfigureAwait(false);
        return OAuthUtil.RawReply(token);
    }
}
