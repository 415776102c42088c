/*
 * Fetches a JSON Web Key Set once from a fixed URI, caches it, and converts key sets between
 * library types. GetJsonWebKeySetAsync maps the cached keys into a Duende key set. The static
 * GetKeys turns such a set into SecurityKey objects for RSA and elliptic-curve keys.
 */
using Duende.IdentityModel;
using Duende.IdentityModel.Jwk;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using JsonWebKeySet = Duende.IdentityModel.Jwk.JsonWebKeySet;

namespace Dorsavia.Core.Jwt;

internal class JwksService : IJwksService
{
    private readonly JwksApiFactory _jwksApiFactory;
    private readonly Uri _jwksUri;

    /// <summary>
    /// Null until the first fetch succeeds. A failed fetch leaves it null, so the next call tries
    /// again; after a success the set is never refreshed.
    /// </summary>
    private Jwks? _jwks;

    internal JwksService(JwksApiFactory jwksApiFactory, Uri jwksUri)
    {
        _jwksApiFactory = jwksApiFactory;
        _jwksUri = jwksUri;
    }

    public async Task<Jwks> GetJwksAsync()
    {
        if (_jwks == null)
        {
            _jwks = await _jwksApiFactory.GetApi(_jwksUri).GetJwksAsync().ConfigureAwait(false);
        }

        return _jwks;
    }

    public async Task<JsonWebKeySet> GetJsonWebKeySetAsync()
    {
        var jwks = await GetJwksAsync().ConfigureAwait(false);
        // Only Alg, Kid, N and E are copied, so the result carries no Use, X, Y or Crv; passed to
        // GetKeys, such keys can only become RSA keys.
        return new JsonWebKeySet
        {
            Keys = jwks.Keys
                .Select(x => new Duende.IdentityModel.Jwk.JsonWebKey
                {
                    Alg = x.Alg,
                    Kid = x.Kid,
                    N = x.N,
                    E = x.E
                })
                .ToList()
        };
    }

    internal static List<SecurityKey> GetKeys(JsonWebKeySet keyset)
    {
        var keys = new List<SecurityKey>();
        foreach (var jwk in keyset.Keys)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RsaSecurityKey' is unsupported on: 'ios', 'tvos'
            // RSA is tried first, so a key with both E and N never reaches the elliptic-curve
            // branch, and a key matching neither branch is skipped.
            if (!string.IsNullOrWhiteSpace(jwk.E) && !string.IsNullOrWhiteSpace(jwk.N))
            {
                // A missing Use counts as signing; keys marked for any other use, such as "enc",
                // are left out.
                if (jwk.Use is "sig" or null)
                {
                    var exponent = Base64Url.Decode(jwk.E);
                    var modulus = Base64Url.Decode(jwk.N);
                    var key = new RsaSecurityKey(new RSAParameters { Exponent = exponent, Modulus = modulus });
                    key.KeyId = jwk.Kid;
                    keys.Add(key);
                }
            }
            else if (!string.IsNullOrWhiteSpace(jwk.X) && !string.IsNullOrWhiteSpace(jwk.Y) && !string.IsNullOrWhiteSpace(jwk.Crv))
            {
                // An unsupported Crv throws from GetCurveFromCrvValue and stops the whole
                // conversion, not just this key.
                var ecdase = ECDsa.Create(new ECParameters
                {
                    Curve = GetCurveFromCrvValue(jwk.Crv),
                    Q = new ECPoint
                    {
                        X = Base64Url.Decode(jwk.X),
                        Y = Base64Url.Decode(jwk.Y),
                    }
                });
                var key = new ECDsaSecurityKey(ecdase);
                key.KeyId = jwk.Kid;
                keys.Add(key);
            }
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'ECDsaSecurityKey' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        }

        return keys;
    }

    private static ECCurve GetCurveFromCrvValue(string crv)
    {
        return crv switch
        {
            "P-256" => ECCurve.NamedCurves.nistP256,
            "P-384" => ECCurve.NamedCurves.nistP384,
            "P-521" => ECCurve.NamedCurves.nistP521,
            _ => throw new InvalidOperationException("Unsupported curve type of " + crv),
        };
    }
}
