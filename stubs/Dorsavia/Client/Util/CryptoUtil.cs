// Stand-in for the older Dorsavia client SDK's key helpers (Dorsavia.Client.Util.CryptoUtil), written
// from DukeLicenseManager, which reads the signer key with it. The sign-in service is not here: it
// refuses.
using System.Net.Http;
using System.Security.Authentication;
using Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Client.Util;

/// <summary>
/// One RSA public key of a key set.
/// </summary>
public record RsaPublicKey(RsaSecurityKey RSAKey);

public static class CryptoUtil
{
    /// <summary>
    /// Always throws: no signer key is handed out here.
    /// </summary>
    public static Task<RsaPublicKey> ReadFirstRsaPublicKey(string keySetUri, HttpClient httpClient)
        => throw new AuthenticationException("Signer key refused: the older client SDK's sign-in service is not here.");
}
