/*
 * Obtains an access token with the OAuth client credentials grant. The constructor validates the
 * OIDC configuration up front. Each login creates a named HTTP client, posts the client id and
 * secret to the configured token URL, and converts the reply into the library's TokenResponse. An
 * error reply becomes an InvalidOperationException that carries the error code and description.
 */
using Duende.IdentityModel.Client;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dorsavia.Core.Config;
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.ClientCredentials;

internal class ClientCredentialsClient : ILogin
{
    private readonly IOidcConfig _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _httpClientName;
    private readonly IClock _clock;

    internal ClientCredentialsClient(IOidcConfig config,
        IHttpClientFactory httpClientFactory,
        string httpClientName,
        IClock clock)
    {
        _config = ThrowHelper.ThrowIfNull(config);
        new ClientCredentialsConfigurationValidator().Validate(config);
        _httpClientFactory = ThrowHelper.ThrowIfNull(httpClientFactory);
        // A null name falls back to the default OIDC HTTP client name from DorsaviaConfig.
        _httpClientName = httpClientName ?? DorsaviaConfig.DefaultOidcHttpClientName;
        _clock = clock ?? new Clock();
    }

    public Task<TokenResponse> LoginAsync() => LoginAsync(CancellationToken.None);

    public async Task<TokenResponse> LoginAsync(CancellationToken cancellationToken)
    {
        var httpClient = _httpClientFactory.CreateClient(_httpClientName);

        using var authorizationRequest = new ClientCredentialsTokenRequest
        {
            ClientId = _config.IdpOAuthClientId,
            ClientSecret = _config.IdpOAuthClientSecret,
            RequestUri = _config.IdpOAuthTokenUrl,
        };
        var response = await httpClient.RequestClientCredentialsTokenAsync(authorizationRequest, cancellationToken)
            .ConfigureAwait(false);
        if (response.IsError)
        {
            // Authorization error
            throw new InvalidOperationException(response.Error + " - " + response.ErrorDescription);
        }

        // No JWKS store is passed here, unlike the device flow, which passes its own.
        var result = await TokenResponse.FromTokenResponseAsync(response, _clock,
            _config, _httpClientFactory, null)
            .ConfigureAwait(false);
        return result;
    }
}
