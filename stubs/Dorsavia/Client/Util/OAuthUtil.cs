// Stand-in for the older Dorsavia client SDK's OAuth helpers (Dorsavia.Client.Util.OAuthUtil), written
// from DukeLicenseManager.RefreshAccessToken. The token request is Duende.IdentityModel's.
using System.Net.Http;
using System.Security.Authentication;
using Dorsavia.Client.Config;
using Duende.IdentityModel.Client;

namespace Dorsavia.Client.Util;

public static class OAuthUtil
{
    /// <summary>
    /// Trades a refresh token at the token endpoint and returns the endpoint's JSON reply; a refused
    /// request throws. Without an httpClient, one is made from the config.
    /// </summary>
    public static string RefreshAccessToken(string refreshToken, OAuthConfig config, HttpClient httpClient)
    {
        var client = httpClient ?? CreateHttpClient(config);
        try
        {
            var response = client.RequestRefreshTokenAsync(new RefreshTokenRequest
            {
                Address = config.TokenUri,
                ClientId = config.ClientID,
                ClientSecret = config.ClientSecret,
                RefreshToken = refreshToken,
            }).ConfigureAwait(false).GetAwaiter().GetResult();
            return RawReply(response);
        }
        finally
        {
            if (httpClient == null)
            {
                client.Dispose();
            }
        }
    }

    internal static HttpClient CreateHttpClient(OAuthConfig config)
    {
        var handler = new HttpClientHandler();
        if (config.AllowInsecureCerts)
        {
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }
        return new HttpClient(handler);
    }

    internal static string RawReply(TokenResponse response)
    {
        if (response.IsError)
        {
            throw new AuthenticationException($"Token request refused: {response.Error} {response.ErrorDescription}".Trim(), response.Exception);
        }
        return response.Raw;
    }
}
