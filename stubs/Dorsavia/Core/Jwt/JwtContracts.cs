// Stand-in for the Dorsavia licensing SDK's JWT and key set contracts (Dorsavia.Core.Jwt IJwksStore,
// IJwksApi, IJwksProvider, IJwksService, IJwtReader, IIssuerProvider), implemented by the classes in
// 007_Cyvelio/src/Dorsavia/Core/Jwt. IJwksApi is a Refit interface: a GET of the key set URI.
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Refit;

namespace Dorsavia.Core.Jwt;

public interface IJwksStore
{
    Task<IEnumerable<JsonWebKey>> LoadAsync();
    Task SaveAsync(IEnumerable<JsonWebKey> keys);
    Task<(bool found, JsonWebKey? key)> TryGetJsonWebKeyAsync(string keyId);
}

public interface IJwksApi
{
    [Get("")]
    Task<Jwks> GetJwksAsync();
}

public interface IJwksProvider
{
    Task<Jwks> GetJwksAsync();
    Task<IEnumerable<JsonWebKey>> GetKeysByKeyIdAsync(string kid);
}

public interface IJwksService
{
    Task<Duende.IdentityModel.Jwk.JsonWebKeySet> GetJsonWebKeySetAsync();
}

public interface IJwtReader
{
    /// <summary>
    /// Validates signature, issuer, audience and lifetime; throws ArgumentException when any fails.
    /// </summary>
    Task<JsonWebToken> GetValidatedJsonWebTokenAsync(string jwt);

    Task<IEnumerable<Claim>> ParseAsync(string jwt, bool validateLifetime);
}

public interface IIssuerProvider
{
    IEnumerable<string> ValidIssuers();
}
