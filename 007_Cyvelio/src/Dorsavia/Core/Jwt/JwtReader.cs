/*
 * Validates a JSON Web Token in two passes. It first reads the token without checks to get its key
 * ID and loads signing keys for that ID. It then validates the signature, algorithm and lifetime,
 * plus the audience and issuer when configured. Reading and validation failures surface as
 * ArgumentException, with the cause as the inner exception.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;

namespace Dorsavia.Core.Jwt;

internal class JwtReader : IJwtReader
{
    private readonly IJwksProvider _jwksProvider;
    private readonly string _audience;
    private readonly IIssuerProvider _issuerProvider;

    public JwtReader(IJwksProvider jwksProvider, IIssuerProvider issuerProvider, string audience)
    {
        _jwksProvider = jwksProvider;
        _audience = audience;
        _issuerProvider = issuerProvider;
    }

    /// <summary>
    /// Keys are loaded before validation because IssuerSigningKeyResolver is a synchronous
    /// delegate; the returned function only hands back what was fetched here.
    /// </summary>
    private async Task<Func<IEnumerable<JsonWebKey>>> CreateSigningKeyResolverAsync(string keyId) 
    {
        if (!string.IsNullOrWhiteSpace(keyId))
        {
            var matchingKeys = await _jwksProvider.GetKeysByKeyIdAsync(keyId).ConfigureAwait(false);
            // Only null falls back to the full set. DefaultJwksProvider returns an empty array for
            // an unknown kid, so validation then finds no key.
            if (matchingKeys != null)
            {
                return () => matchingKeys;
            }
        }

        var jwks = await _jwksProvider.GetJwksAsync().ConfigureAwait(false);

        return () => jwks.Keys;
    }

    /// <summary>
    /// Other exception types from ReadToken propagate unchanged. A token that reads as a type other
    /// than JsonWebToken also becomes an ArgumentException.
    /// </summary>
    private static JsonWebToken ReadUnvalidatedToken(TokenHandler handler, string jwt)
    {
        try
        {
            return handler.ReadToken(jwt) as JsonWebToken ?? throw new ArgumentException("Cannot read JSON Web Token");
        }
        catch (Exception ex) when (ex is SecurityTokenArgumentException or SecurityTokenException)
        {
            throw new ArgumentException("Invalid Json Web Token", nameof(jwt), ex);
        }
    }

    private async Task<TokenValidationResult> ValidateAsync(string jwt, bool validateLifetime)
    {
        var jwtTokenHandler = new JsonWebTokenHandler();
        var unvalidatedToken = ReadUnvalidatedToken(jwtTokenHandler, jwt);

        var signingKeyResolver = await CreateSigningKeyResolverAsync(unvalidatedToken.Kid).ConfigureAwait(false);

        // Only RS256 is accepted, compared case-insensitively. A null audience or issuer provider
        // turns that check off. RequireExpirationTime is false, so tokens without exp pass even
        // when lifetime is validated.
        var validationSettings = new TokenValidationParameters
        {
            AlgorithmValidator = (alg, _, _, _) => alg.Equals(SecurityAlgorithms.RsaSha256, StringComparison.OrdinalIgnoreCase),
            RequireAudience = _audience != null,
            ValidateAudience = _audience != null,
            ValidateIssuer = _issuerProvider != null,
            ValidAudience = _audience,
            ValidIssuers = _issuerProvider?.ValidIssuers(),
            IssuerSigningKeyResolver = (_, _, _, _) => signingKeyResolver(),
            ValidateLifetime = validateLifetime,
            RequireExpirationTime = false,
        };

        var result = await jwtTokenHandler.ValidateTokenAsync(jwt, validationSettings).ConfigureAwait(false);
        if (!result.IsValid)
        {
            throw new ArgumentException("Invalid Json Web Token", nameof(jwt), result.Exception);
        }

        return result;
    }

    public async Task<JsonWebToken> GetValidatedJsonWebTokenAsync(string jwt)
    {
        var result = await ValidateAsync(jwt, true).ConfigureAwait(false);
        return result.SecurityToken as JsonWebToken
            ?? throw new InvalidOperationException("Cannot parse JSON Web Token.");
    }

    public async Task<IEnumerable<Claim>> ParseAsync(string jwt, bool validateLifetime)
    {
        var result = await ValidateAsync(jwt, validateLifetime).ConfigureAwait(false);
        return result.ClaimsIdentity.Claims;
    }
}
