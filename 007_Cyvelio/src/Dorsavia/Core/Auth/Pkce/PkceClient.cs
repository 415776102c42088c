/*
 * Signs a user in with the authorization code flow with PKCE through Duende's OidcClient. Each
 * login starts a localhost callback listener that acts as the OidcClient browser. It builds client
 * options from the configuration and the provider's key set, then runs the login. An error result
 * becomes an AuthenticationException, and success becomes the library's TokenResponse. Provider
 * endpoints are supplied directly rather than discovered, and identity tokens must be RS256-signed
 * by the expected issuer.
 */
using Duende.IdentityModel.Client;
using Duende.IdentityModel.Jwk;
using Duende.IdentityModel.OidcClient;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.Pkce;

internal class PkceClient : ILogin
{
    private readonly ILogger<PkceClient> _logger;
    private readonly IOidcConfig _config;
    private readonly IHttpClientFactory _httpClientFactory;

    private readonly string _httpClientName;

    private readonly IJwksService _jwksService;

    private readonly IBrowser _browser;

    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// The only signature algorithm accepted for identity tokens.
    /// </summary>
    private static readonly string[] _algorithms = ["RS256"];

    internal PkceClient(IOidcConfig config,
        IHttpClientFactory httpClientFactory,
        string httpClientName,
        IJwksService jwksService,
        IBrowser browser,
        ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory?.CreateLogger<PkceClient>();
        ThrowHelper.ThrowIfNull(config);
        ThrowHelper.ThrowIfNull(httpClientFactory);
        new PkceClientConfigurationValidator().Validate(config);
        _config = config;
        _httpClientFactory = httpClientFactory;
        _httpClientName = httpClientName;
        _jwksService = jwksService;
        _browser = browser;
        _loggerFactory = loggerFactory;
    }

    public Task<TokenResponse> LoginAsync() => LoginAsync(CancellationToken.None);

    public async Task<TokenResponse> LoginAsync(CancellationToken cancellationToken)
    {
        // The listener lives only for this login; the using statement disposes it whether the
        // login returns or throws.
        using var listener = new PkceLocalHostCallbackListener(
            _config.EffectiveRedirectPort,
            _browser,
            _config.AuthSuccessMessage,
            _config.AuthRedirectTimeoutSeconds,
            _loggerFactory);

        var oidcClient = await CreateOidcClientAsync(listener).ConfigureAwait(false);
        var loginResult = await oidcClient.LoginAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (loginResult.IsError)
        {
            // Trim drops the trailing space when ErrorDescription is empty.
            string message = $"Login failed: {loginResult.Error} {loginResult.ErrorDescription}".Trim();
            _logger?.LogWarning("Login failed: {Error} {Description}", loginResult.Error, loginResult.ErrorDescription);
            throw new AuthenticationException(message);
        }
        return TokenResponse.FromLoginResult(loginResult);
    }

    private async Task<OidcClient> CreateOidcClientAsync(PkceLocalHostCallbackListener listener)
    {
        // Only the first valid issuer becomes the expected IssuerName, so the order of issuers
        // matters, and an empty list makes First throw.
        var provider = new IdpIssuerProvider(_config);

        // Build the OIDC client.
        string realmAuthority = "https://" + _config.IdpOAuthTokenUrl.Authority;
        // With a secret, credentials go in the Authorization header; without one, the client id is
        // sent in the post body, since a public client has nothing to put in the header.
        var clientCredentialStyle = string.IsNullOrWhiteSpace(_config.IdpOAuthClientSecret)
            ? ClientCredentialStyle.PostBody
            : ClientCredentialStyle.AuthorizationHeader;
        // Authority is https plus the token URL's host and port, whatever scheme the token URL
        // uses. The key set is fetched on every login. RedirectUri pairs the listener's Port with
        // the effective redirect path, and turning LoadProfile off skips the userinfo call.
        var options = new OidcClientOptions
        {
            Authority = realmAuthority,
            Browser = listener,
            ClientId = _config.IdpOAuthClientId,
            ClientSecret = _config.IdpOAuthClientSecret,
            FilterClaims = false,
            HttpClientFactory = _ => _httpClientFactory.CreateClient(_httpClientName),
            IdentityTokenValidator = new IdentityTokenValidator(),
            LoadProfile = false,
            Policy = new Policy()
            {
                ValidateTokenIssuerName = true,
                RequireIdentityTokenSignature = true,
                ValidSignatureAlgorithms = _algorithms
            },
            ProviderInformation = new ProviderInformation
            {
                AuthorizeEndpoint = _config.IdpOAuthAuthorizationUrl?.AbsoluteUri,
                IssuerName = provider.ValidIssuers().First(),
                KeySet = await _jwksService.GetJsonWebKeySetAsync().ConfigureAwait(false),
                TokenEndpoint = _config.IdpOAuthTokenUrl?.AbsoluteUri,
                UserInfoEndpoint = _config.IdpUserinfoUrl?.AbsoluteUri
            },
            RedirectUri = $"http://localhost:{listener.Port}{_config.EffectiveRedirectPath}",
            Scope = _config.IdpOAuthScope,
            TokenClientCredentialStyle = clientCredentialStyle
        };
        return new OidcClient(options);
    }
}
