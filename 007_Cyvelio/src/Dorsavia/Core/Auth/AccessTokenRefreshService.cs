/*
 * Exchanges a token's refresh token at the identity provider's token endpoint for a new token.
 * RefreshAsync stops early when the current token cannot refresh. Otherwise it builds a refresh
 * request from the OIDC configuration and the current refresh token and scope, and sends it
 * through a named client from the factory. FromTokenResponseAsync then turns the raw response into
 * the result, using the clock, configuration and JWKS store.
 */
using Duende.IdentityModel.Client;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth;

public class AccessTokenRefreshService : IAccessTokenRefreshService
{
    private readonly IOidcConfig        _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string             _httpClientName;
    private readonly IClock             _clock;
    private readonly IJwksStore         _jwksStore;

    public AccessTokenRefreshService(IOidcConfig config, IHttpClientFactory httpClientFactory, string? httpClientName, IClock? clock, IJwksStore jwksStore)
    {
        _config             = ThrowHelper.ThrowIfNull(config);
        _httpClientFactory  = ThrowHelper.ThrowIfNull(httpClientFactory);
        _jwksStore          = ThrowHelper.ThrowIfNull(jwksStore);

        // A null client name becomes an empty string and a null clock becomes a new Clock, so
        // later calls never see null here.
        _httpClientName     = httpClientName ?? string.Empty;
        _clock              = clock ?? new Clock();
    }

    public async Task<TokenResponse?> RefreshAsync(TokenResponse currentToken)
    {
        ThrowHelper.ThrowIfNull(currentToken);

        // Returning null, not throwing, tells the caller that no refresh was attempted.
        if (!currentToken.CanRefresh)
            return null;

        using var httpClient = _httpClientFactory.CreateClient(_httpClientName);

        using var request = new RefreshTokenRequest
        {
            Address         = _config.IdpOAuthTokenUrl.AbsoluteUri,
            ClientId        = _config.IdpOAuthClientId,
            RefreshToken    = currentToken.RefreshToken!,
            ClientSecret    = _config.IdpOAuthClientSecret,
            ClientCredentialStyle = string.IsNullOrWhiteSpace(_config.IdpOAuthClientSecret) ? ClientCredentialStyle.PostBody : ClientCredentialStyle.AuthorizationHeader,
            Scope = currentToken.Scope
        };

        var httpTokenResponse = await httpClient.RequestRefreshTokenAsync(request).ConfigureAwait(false);

        return await TokenResponse.FromTokenResponseAsync(httpTokenResponse, _clock, _config, _httpClientFactory, _jwksStore).ConfigureAwait(false);
    }
}
