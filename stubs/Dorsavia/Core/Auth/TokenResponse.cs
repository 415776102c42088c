// Stand-in for the Dorsavia licensing SDK's token set (Dorsavia.Core.Auth.TokenResponse), written
// from the login clients, the refresh service and the licence manager that read it.
using System.Security.Claims;
using System.Text.Json.Serialization;
using Duende.IdentityModel.OidcClient;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;

namespace Dorsavia.Core.Auth;

public record TokenResponse
{
    public string? AccessToken { get; init; }
    public string? IdToken { get; init; }
    public string? RefreshToken { get; init; }
    public string? Scope { get; init; }

    /// <summary>
    /// When the access token expires; null when the server gave no lifetime.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// The user named by the validated identity token; never stored, rebuilt from the token.
    /// </summary>
    [JsonIgnore]
    public TokenUser? User { get; init; }

    [JsonIgnore]
    public bool CanRefresh => !string.IsNullOrWhiteSpace(RefreshToken);

    public bool IsExpired() => ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow;

    /// <summary>
    /// From an OidcClient sign-in, whose identity token OidcClient has already validated.
    /// </summary>
    public static TokenResponse FromLoginResult(LoginResult loginResult)
        => new()
        {
            AccessToken = loginResult.AccessToken,
            IdToken = loginResult.IdentityToken,
            RefreshToken = loginResult.RefreshToken,
            ExpiresAt = loginResult.AccessTokenExpiration,
            User = TokenUser.FromClaims(loginResult.User?.Claims),
        };

    /// <summary>
    /// From a token endpoint reply. An error reply gives null. With a key store, the identity token
    /// is validated against the identity provider's keys and its user read from it; a token that
    /// fails validation throws.
    /// </summary>
    public static async Task<TokenResponse?> FromTokenResponseAsync(
        Duende.IdentityModel.Client.TokenResponse response,
        IClock clock,
        IOidcConfig config,
        IHttpClientFactory httpClientFactory,
        IJwksStore? jwksStore)
    {
        if (response.IsError)
        {
            return null;
        }

        TokenUser? user = null;
        if (jwksStore != null && !string.IsNullOrEmpty(response.IdentityToken) && config.IdpJwksUri != null)
        {
            var reader = JwtReaderFactory.CreateReader(
                httpClientFactory,
                (config as DorsaviaConfig)?.OidcHttpClientName,
                (config as DorsaviaConfig)?.HttpTimeoutSecondsTimeSpan,
                config.IdpJwksUri,
                jwksStore,
                config.IdpOAuthClientId,
                new IdpIssuerProvider(config));
            user = TokenUser.FromClaims(await reader.ParseAsync(response.IdentityToken, validateLifetime: true).ConfigureAwait(false));
        }

        return new TokenResponse
        {
            AccessToken = response.AccessToken,
            IdToken = response.IdentityToken,
            RefreshToken = response.RefreshToken,
            Scope = response.Scope,
            ExpiresAt = response.ExpiresIn > 0 ? clock.UtcNow().AddSeconds(response.ExpiresIn) : null,
            User = user,
        };
    }
}

/// <summary>
/// The names of the signed-in user, from the identity token's claims.
/// </summary>
public record TokenUser(string? GivenName, string? FamilyName)
{
    internal static TokenUser? FromClaims(IEnumerable<Claim>? claims)
    {
        if (claims == null)
        {
            return null;
        }
        var list = claims.ToList();
        return new TokenUser(
            list.FirstOrDefault(c => c.Type == "given_name")?.Value,
            list.FirstOrDefault(c => c.Type == "family_name")?.Value);
    }
}
