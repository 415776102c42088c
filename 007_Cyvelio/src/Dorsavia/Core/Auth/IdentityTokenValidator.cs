/*
 * Validates an OpenID Connect identity token against the client options and returns either a
 * claims principal or an error message. ValidateAsync parses the token and refuses unsigned or
 * disallowed algorithms. ValidateSignatureAsync then checks the signature, issuer and audience
 * with keys from the provider's key set. CheckRequiredClaim finally confirms that the core claims
 * are present.
 */
using System.Security.Claims;
using Duende.IdentityModel;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Dorsavia.Core.Jwt;

namespace Dorsavia.Core.Auth;

internal class IdentityTokenValidator : IIdentityTokenValidator
{
    public async Task<IdentityTokenValidationResult> ValidateAsync(string identityToken, OidcClientOptions options, CancellationToken cancellationToken = default)
    {
        var parameters = new TokenValidationParameters
        {
            ValidIssuer = options.ProviderInformation.IssuerName,
            ValidAudience = options.ClientId,
            ValidateIssuer = options.Policy.ValidateTokenIssuerName,
            NameClaimType = "name",
            RoleClaimType = "role",
            ClockSkew = options.ClockSkew
        };

        var handler = new JsonWebTokenHandler();
        JsonWebToken? jsonWebToken;

        try
        {
            // A malformed token string makes ReadJsonWebToken throw ArgumentException, which
            // becomes an error result rather than escaping to the caller.
            jsonWebToken = handler.ReadJsonWebToken(identityToken);
        }
        catch (ArgumentException ex)
        {
            return new IdentityTokenValidationResult { Error = "Error validating identity token: " + ex.ToString() };
        }

        var algorithm = jsonWebToken.Alg;
        // The comparison ignores case, so "none", "None" and "NONE" are all refused before the
        // allow-list check.
        if (string.Equals(algorithm, "none", StringComparison.OrdinalIgnoreCase))
            return new IdentityTokenValidationResult { Error = "Identity token is not signed. Signatures are required by policy" };

        if (!options.Policy.ValidSignatureAlgorithms.Contains(algorithm))
            return new IdentityTokenValidationResult { Error = "Identity token uses invalid algorithm: " + algorithm };

        var result = await ValidateSignatureAsync(identityToken, handler, parameters, options).ConfigureAwait(false);
        if (!result.IsValid)
        {
            // This check must come before the broader SecurityTokenValidationException check,
            // because the key-not-found exception derives from it and would otherwise be reported
            // as unable_to_validate_token.
            if (result.Exception is SecurityTokenSignatureKeyNotFoundException)
                return new IdentityTokenValidationResult { Error = "invalid_signature" };

            if (result.Exception is SecurityTokenValidationException)
                return new IdentityTokenValidationResult { Error = "unable_to_validate_token" };

            // Failures outside the SecurityTokenValidationException family are not mapped and
            // reach the caller as exceptions.
            throw result.Exception!;
        }

        var user = new ClaimsPrincipal(result.ClaimsIdentity);

        var requiredClaimError = CheckRequiredClaim(user);
        if (!string.IsNullOrWhiteSpace(requiredClaimError))
            return new IdentityTokenValidationResult { Error = requiredClaimError };

        return new IdentityTokenValidationResult { User = user, SignatureAlgorithm = algorithm };
    }

    static async Task<TokenValidationResult> ValidateSignatureAsync(string identityToken, TokenHandler handler, TokenValidationParameters parameters, OidcClientOptions options)
    {
        // Keys are loaded only when signed tokens are required, which stays the default because
        // ValidateAsync never turns it off.
        if (parameters.RequireSignedTokens)
            parameters.IssuerSigningKeys = JwksService.GetKeys(options.ProviderInformation.KeySet);

        return await handler.ValidateTokenAsync(identityToken, parameters).ConfigureAwait(false);
    }

    static string? CheckRequiredClaim(ClaimsPrincipal user)
    {
        // The claims are checked in this order and only the first missing one is reported; a token
        // lacking only sub yields "sub claim is missing".
        var requiredClaimTypes = new List<string> { JwtClaimTypes.Issuer, JwtClaimTypes.Subject, JwtClaimTypes.IssuedAt, JwtClaimTypes.Audience, JwtClaimTypes.Expiration };
        foreach (var claimType in requiredClaimTypes)
        {
            if (user.FindFirst(claimType) == null)
                return claimType + " claim is missing";
        }

        return null;
    }
}
