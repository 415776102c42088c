/*
 * Runs the OAuth device authorization grant in two stages. AuthorizeAsync requests a device code
 * and user code, and PollForTokenAsync keeps asking the token endpoint until the user completes
 * sign-in. LoginAsync chains both stages and, when a browser is supplied, opens the verification
 * page between them. Callers may instead call the stages themselves, for example to show the user
 * code before polling. A successful reply is converted, together with the JWKS store, into the
 * library's TokenResponse; any error other than pending or slow-down ends polling with an
 * exception.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.DeviceFlow;

internal class DeviceFlowClient : IDeviceFlowLogin, ILogin
{
    private readonly IOidcConfig _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _httpClientName;
    private readonly ILogger _logger;
    private readonly IClock _clock;

    /// <summary>
    /// Optional; when it is null, LoginAsync skips opening the verification page and the user must
    /// visit it some other way.
    /// </summary>
    private readonly IBrowser _browser;

    private readonly IJwksStore _jwksStore;

    internal DeviceFlowClient(IOidcConfig config,
        IHttpClientFactory httpClientFactory,
        string httpClientName,
        IBrowser browser,
        ILoggerFactory loggerFactory,
        IJwksStore jwksStore,
        IClock clock)
    {
        _config = ThrowHelper.ThrowIfNull(config);
        _httpClientFactory = ThrowHelper.ThrowIfNull(httpClientFactory);
        _jwksStore = ThrowHelper.ThrowIfNull(jwksStore);
        new DeviceFlowConfigurationValidator().Validate(config);
        // A null client name becomes the empty string, unlike the client credentials flow, which
        // falls back to a configured default name.
        _httpClientName = httpClientName ?? string.Empty;
        _browser = browser;
        _logger = loggerFactory?.CreateLogger("DeviceFlowClient");
        _clock = clock ?? new Clock();
    }

    public Task<TokenResponse> LoginAsync() => LoginAsync(CancellationToken.None);

    public async Task<TokenResponse> LoginAsync(CancellationToken cancellationToken)
    {
        var deviceAutorizationResponse = await AuthorizeAsync(cancellationToken).ConfigureAwait(false);
        if (_browser != null)
        {
            // The complete URI embeds the user code, so it is preferred; the plain URI is used
            // only when the complete one is absent.
            var verificationUri = deviceAutorizationResponse.VerificationUriComplete
                ?? deviceAutorizationResponse.VerificationUri;
            if (verificationUri != null)
            {
                _browser.OpenUrl(verificationUri);
            }
        }
        return await PollForTokenAsync(deviceAutorizationResponse, cancellationToken).ConfigureAwait(false);
    }

    public Task<DeviceAuthorizationResponse> AuthorizeAsync() => AuthorizeAsync(CancellationToken.None);

    public async Task<DeviceAuthorizationResponse> AuthorizeAsync(CancellationToken cancellationToken)
    {
        var httpClient = _httpClientFactory.CreateClient(_httpClientName);
        using var request = new DeviceAuthorizationRequest
        {
            Address = _config.IdpOAuthDeviceCodeUrl.AbsoluteUri,
            ClientId = _config.IdpOAuthClientId,
            ClientCredentialStyle = ClientCredentialStyle.PostBody,
            Scope = _config.IdpOAuthScope,
            ClientSecret = _config.IdpOAuthClientSecret,
        };
        // Error replies are not thrown here; they come back through the Error and ErrorDescription
        // properties of the result.
        var response = await httpClient.RequestDeviceAuthorizationAsync(request, cancellationToken).ConfigureAwait(false);
        _logger?.LogInformation("Device Authorization Request succeeded");
        return new DeviceAuthorizationResponse(response);
    }

    public Task<TokenResponse> PollForTokenAsync(DeviceAuthorizationResponse deviceAuthorizationResponse)
        => PollForTokenAsync(deviceAuthorizationResponse, CancellationToken.None);

    public async Task<TokenResponse> PollForTokenAsync(DeviceAuthorizationResponse deviceAuthorizationResponse,
        CancellationToken cancellationToken)
    {
        ThrowHelper.ThrowIfNull(deviceAuthorizationResponse);
        var httpClient = _httpClientFactory.CreateClient(_httpClientName);
        using var request = new DeviceTokenRequest
        {
            Address = _config.IdpOAuthTokenUrl.AbsoluteUri,
            ClientId = _config.IdpOAuthClientId,
            DeviceCode = deviceAuthorizationResponse.DeviceCode,
            ClientCredentialStyle = ClientCredentialStyle.PostBody,
            ClientSecret = _config.IdpOAuthClientSecret
        };
        // Declared outside the loop so the successful reply is still in scope after the break.
        Duende.IdentityModel.Client.TokenResponse response;
        // Exits only on a non-error reply or an exception; pending and slow-down replies wait and
        // then retry with the same request object.
        while (true)
        {
            response = await httpClient.RequestDeviceTokenAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsError)
            {
                break;
            }

            // According to
            // https://www.rfc-editor.org/rfc/rfc8628#section-3.5
            // the error may be "authorization_pending", "slow_down", or some other error.
            await HandleErrorResponseAsync(deviceAuthorizationResponse, response, cancellationToken)
                .ConfigureAwait(false);
        }
        _logger?.LogInformation("Device token grant success");
        return await TokenResponse.FromTokenResponseAsync(response, _clock, _config, _httpClientFactory, _jwksStore)
            .ConfigureAwait(false);
    }

    private async Task HandleErrorResponseAsync(DeviceAuthorizationResponse deviceAuthorizationResponse,
        Duende.IdentityModel.Client.TokenResponse response,
        CancellationToken cancellationToken)
    {
        // Only these two codes lead to another poll; every other code, such as expired_token or
        // access_denied, falls through to the throw below.
        if (Array.Exists(["authorization_pending", "slow_down"], c => c == response.Error))
        {
            // Wait before polling again
            int interval = deviceAuthorizationResponse.Interval;
            // Doubling applies to the original interval on each slow_down, not cumulatively: with
            // Interval 5, a slow_down waits 10 seconds and a later pending waits 5 again.
            if (response.Error == "slow_down")
            {
                // Backoff; the specification wants us to increase the interval by 5 seconds
                // but doubling the interval seems more reasonable.
                interval += interval;
            }
            // The wait goes through the injected IClock rather than a direct delay, so it follows
            // whatever clock was supplied, which is Clock by default.
            await _clock.WaitAsync(TimeSpan.FromSeconds(interval), cancellationToken).ConfigureAwait(false);
            return;
        }
        _logger?.LogInformation("Error response from token grant: {Error} - {ErrorDescription}",
            response.Error,
            response.ErrorDescription);
        // Authorization error.
        throw new InvalidOperationException(response.Error + " - " + response.ErrorDescription);
    }
}
