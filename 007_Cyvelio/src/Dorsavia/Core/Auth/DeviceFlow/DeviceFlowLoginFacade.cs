using System.Threading.Tasks;
using System.Threading;
using System;
using Duende.IdentityModel.OidcClient;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.DeviceFlow;

/// <summary>
/// Implementation of <see cref="ILoginService"/> and <see cref="IDeviceFlowLoginService"/> that wraps
/// a <see cref="IDeviceFlowLogin"/> instance with an <see cref="IAccessTokenRepository">access token repository</see>.
/// </summary>
internal class DeviceFlowLoginFacade : IDeviceFlowLoginService, ILoginService
{
    private readonly IDeviceFlowLogin _login;

    private readonly ILogout _logout;

    private readonly IAccessTokenRepository _accessTokenRepository;

    /// <summary>
    /// Creates a new instance of the <see cref="DeviceFlowLoginFacade"/> class with the specified underlying
    /// <see cref="IDeviceFlowLogin"/> and <see cref="IAccessTokenRepository"/> instances.
    /// </summary>
    /// <param name="login">Login method that authenticates the user/app and retrieves an access token.</param>
    /// <param name="logout">Logout method that performs logout and clears the tokens.</param>
    /// <param name="accessTokenRepository">Access token repository.</param>
    public DeviceFlowLoginFacade(IDeviceFlowLogin login, ILogout logout, IAccessTokenRepository accessTokenRepository)
    {
        _login = ThrowHelper.ThrowIfNull(login);
        // Logout is optional. When it is null, LogoutAsync still clears the stored token.
        _logout = logout;
        _accessTokenRepository = ThrowHelper.ThrowIfNull(accessTokenRepository);
    }

    public IAccessTokenRepository AccessTokenRepository => _accessTokenRepository;

    public Task<DeviceAuthorizationResponse> AuthorizeAsync() => AuthorizeAsync(CancellationToken.None);

    public Task<DeviceAuthorizationResponse> AuthorizeAsync(CancellationToken cancellationToken)
        => _login.AuthorizeAsync(cancellationToken);

    public Task<TokenResponse> LoginAsync() => LoginAsync(CancellationToken.None);

    public async Task<TokenResponse> LoginAsync(CancellationToken cancellationToken)
    {
        var token = await _accessTokenRepository.LoadAsync(
            cancellationToken).ConfigureAwait(false);
        // Any stored token is returned as is. No expiry check or refresh happens here.
        if (token != null)
        {
            return token;
        }
        // The cast requires the IDeviceFlowLogin instance to also implement ILogin, otherwise it
        // throws InvalidCastException.
        var newToken = await ((ILogin)_login).LoginAsync(cancellationToken).ConfigureAwait(false);
        // The token is stored only after login succeeds, so a failed login leaves the store
        // unchanged.
        await _accessTokenRepository.SetNewTokenAsync(newToken, cancellationToken)
            .ConfigureAwait(false);
        return newToken;
    }

    public Task LogoutAsync() => LogoutAsync(CancellationToken.None);

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        if (_logout != null)
        {
            await _logout.LogoutAsync(cancellationToken).ConfigureAwait(false);
        }
        // This runs only after remote logout completes. If that logout throws, the stored token is
        // kept.
        await _accessTokenRepository.SetNewTokenAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public Task<TokenResponse> PollForTokenAsync(DeviceAuthorizationResponse deviceAuthorizationResponse)
        => PollForTokenAsync(deviceAuthorizationResponse, CancellationToken.None);

    public async Task<TokenResponse> PollForTokenAsync(DeviceAuthorizationResponse deviceAuthorizationResponse,
        CancellationToken cancellationToken)
    {
        var token = await _login.PollForTokenAsync(deviceAuthorizationResponse, cancellationToken)
            .ConfigureAwait(false);
        // Only the polled token is stored. AuthorizeAsync results are never persisted.
        await _accessTokenRepository.SetNewTokenAsync(token, cancellationToken).ConfigureAwait(false);
        return token;
    }
}
