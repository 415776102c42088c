// Stand-in for the older Dorsavia client SDK's key and signature helpers
// (Dorsavia.Client.Util.CryptoUtil), written from DukeLicenseManager, which reads the signer key
// with it. Keys and signatures are Microsoft.IdentityModel's.
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Client.Util;

/// <summary>
/// One RSA public key of a key set.
/// </summary>
public record RsaPublicKey(string KeyId, RsaSecurityKey RSAKey);

public static class CryptoUtil
{
    /// <summary>
    /// Reads the JSON web key set at keySetUri and returns its first RSA key. A refused request, and
    /// a set with no RSA key, throw.
    /// </summary>
    public static async Task<RsaPublicKey> ReadFirstRsaPublicKey(string keySetUri, HttpClient httpClient)
    {
        if (string.IsNullOrWhiteSpace(keySetUri))
        {
            throw new ArgumentException("No signer key address is configured.", nameof(keySetUri));
        }
        var json = await httpClient.GetStringAsync(keySetUri).ConfigureAwait(false);
        var key = new JsonWebKeySet(json).Keys.FirstOrDefault(k => k.Kty == JsonWebAlgorithmsKeyTypes.RSA)
            ?? throw new InvalidOperationException($"The key set at {keySetUri} holds no RSA key.");
        var rsaKey = new RsaSecurityKey(new RSAParameters
        {
            Modulus = Base64UrlEncoder.DecodeBytes(key.N),
            Exponent = Base64UrlEncoder.DecodeBytes(key.E),
        })
        {
            KeyId = key.Kid,
        };
        return new RsaPublicKey(key.Kid, rsaKey);
    }

    /// <summary>
    /// The token when its signature is the signer key's (and, when asked, its lifetime holds);
    /// otherwise, and with no signer key, throws.
    /// </summary>
    internal static JsonWebToken ValidateSignedJwt(string token, SecurityKey signerKey, bool validateLifetime)
    {
        if (signerKey == null)
        {
            throw new SecurityTokenSignatureKeyNotFoundException("No signer key: the token cannot be checked.");
        }
        var result = new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = signerKey,
            ValidateIssuerSigningKey = true,
            RequireSignedTokens = true,
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateLifetime = validateLifetime,
            RequireExpirationTime = false,
        }).ConfigureAwait(false).GetAwaiter().GetResult();
        if (!result.IsValid)
        {
            throw result.Exception ?? new SecurityTokenValidationException("The token is not valid.");
        }
        return (JsonWebToken)result.SecurityToken;
    }
}
