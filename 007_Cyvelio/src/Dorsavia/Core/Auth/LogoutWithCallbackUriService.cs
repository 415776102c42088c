/*
 * Ends the session at the identity provider's end-session endpoint by opening a browser on a URI
 * carrying the client id. With a logout redirect configured, a local callback listener is started
 * first and its port goes into the redirect parameter. Stored tokens are then cleared only if the
 * listener reports success. Without a redirect, the browser is simply opened and tokens are
 * cleared at once.
 */
using System.Web;
using Duende.IdentityModel.OidcClient.Browser;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;
using Dorsavia.Core.Validation;
using Microsoft.Extensions.Logging;

namespace Dorsavia.Core.Auth;

internal class LogoutWithCallbackUriService : ILogout
{
    private readonly IOidcConfig                _config;
    private readonly IBrowser                   _browser;
    private readonly IAccessTokenRepository     _accessTokenRepository;

    private readonly ILoggerFactory?            _loggerFactory;
    private readonly ILogger?                   _logger;

    private readonly string                     _redirectParameterName;

    internal int? Port { get; private set; }

    internal LogoutWithCallbackUriService(IOidcConfig config, IBrowser browser, IAccessTokenRepository accessTokenRepository, string? redirectParameterName = null, ILoggerFactory? loggerFactory = null)
    {
        _config = ThrowHelper.ThrowIfNull(config);
        new RelyingPartyInitiatedLogoutConfigurationValidator().Validate(_config);

        _browser                = ThrowHelper.ThrowIfNull(browser);
        _accessTokenRepository  = ThrowHelper.ThrowIfNull(accessTokenRepository);
        // The parameter name lets providers that expect a different key, such as "logout_uri",
        // reuse this flow.
        _redirectParameterName  = redirectParameterName ?? "post_logout_redirect_uri";
        _loggerFactory          = loggerFactory;

        _logger                 = loggerFactory?.CreateLogger<LogoutWithCallbackUriService>();
    }

    public Task LogoutAsync()
    {
        return LogoutAsync(CancellationToken.None);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        var clearTokens     = true;

        var authParameters  = $"?client_id={_config.IdpOAuthClientId}";

        if (_config.IsLogoutRedirectConfigured)
        {
            using var           listener = new LogoutLocalHostCallbackListener(_config.EffectiveLogoutRedirectPort, _browser, _config.LogoutSuccessMessage, redirectTimeout: _config.LogoutRedirectTimeoutSeconds, loggerFactory: _loggerFactory);
            _logger?.LogDebug("Listening for logout redirect on http://localhost:{Port}{Path}", listener.Port, _config.EffectiveLogoutRedirectPath);
            // Port holds the listener's port only while the logout round trip runs and is set back
            // to null once the listener returns.
            Port                        = listener.Port;

            // The redirect URI is URL-encoded because it becomes a query value; with client id
            // "abc" the query reads "?client_id=abc&post_logout_redirect_uri=" followed by the
            // encoded address.
            var postLogoutRedirectUri   = HttpUtility.UrlEncode(_config.GetEffectiveLogoutRedirectUri((int)listener.Port).AbsoluteUri);
            var authParametersWithUri   = authParameters + $"&{_redirectParameterName}=" + postLogoutRedirectUri;

            // Because the relative part starts with "?", combining it with the end-session
            // endpoint keeps that endpoint's path and supplies the query.
            var logoutUri               = new Uri(_config.IdpEndSessionEndpoint, authParametersWithUri);
            _logger?.LogDebug("Invoking logout URI: {FullUri}", logoutUri);

            var result = await listener.InvokeAsync(logoutUri, cancellationToken).ConfigureAwait(false);
            _logger?.LogDebug("Logout completed with result: {Result}", result.ResultType);

            // Any result other than Success leaves the stored tokens untouched.
            clearTokens = result.ResultType == BrowserResultType.Success;

            Port = null;
        }
        else
        {
            _browser.OpenUrl(new Uri(_config.IdpEndSessionEndpoint, authParameters));
        }

        if (clearTokens)
            await _accessTokenRepository.SetNewTokenAsync(null, cancellationToken).ConfigureAwait(false);
    }
}
