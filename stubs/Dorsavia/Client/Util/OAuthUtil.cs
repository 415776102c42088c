// Stand-in for the older Dorsavia client SDK's OAuth helpers (Dorsavia.Client.Util.OAuthUtil), written
// from DukeLicenseManager.RefreshAccessToken. The sign-in service is not here: it refuses.
using System.Net.Http;
using System.Security.Authentication;
using Dorsavia.Client.Config;

namespace Dorsavia.Client.Util;

public static class OAuthUtil
{
    /// <summary>
    /// Always throws: no token endpoint trades a refresh token here.
    /// </summary>
    public static string RefreshAccessToken(string refreshToken, OAuthConfig config, HttpClient httpClient)
        => throw new AuthenticationException("Token refresh refused: the older client SDK's sign-in service is not here.");
}
