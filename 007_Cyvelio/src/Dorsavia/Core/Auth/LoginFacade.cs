/*
 * Puts an interactive login and an optional logout in front of a token repository, so callers
 * reuse a stored, unexpired token and log in again only when needed. A new token is saved after
 * each successful login, and logout always clears the stored token.
 */
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth;

internal class LoginFacade : ILoginService
{
    private readonly ILogin                 _login;
    private readonly ILogout?               _logout;
    private readonly IAccessTokenRepository _accessTokenRepository;

    public LoginFacade(ILogin login, ILogout? logout, IAccessTokenRepository accessTokenRepository)
    {
        _login                  = ThrowHelper.ThrowIfNull(login);
        _logout                 = logout;
        _accessTokenRepository  = ThrowHelper.ThrowIfNull(accessTokenRepository);
    }

    public IAccessTokenRepository AccessTokenRepository => _accessTokenRepository;

    public Task<TokenResponse?> LoginAsync()
    {
        return LoginAsync(CancellationToken.None);
    }

    public async Task<TokenResponse?> LoginAsync(CancellationToken cancellationToken)
    {
        var token = await _accessTokenRepository.LoadAsync(cancellationToken).ConfigureAwait(false); 
        // An expired stored token is not refreshed here; the interactive login runs instead.
        if (token != null && !token.IsExpired())
            return token;

        token = await _login.LoginAsync(cancellationToken).ConfigureAwait(false);
        // A null login result is not stored, so any earlier expired token stays in the repository.
        if (token != null)
            await _accessTokenRepository.SetNewTokenAsync(token, cancellationToken).ConfigureAwait(false);

        return token;
    }

    public Task LogoutAsync()
    {
        return LogoutAsync(CancellationToken.None);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        if (_logout != null)
            await _logout.LogoutAsync(cancellationToken).ConfigureAwait(false);

        // This runs even when no logout service is configured, so the local token is dropped
        // either way.
        await _accessTokenRepository.SetNewTokenAsync(null, cancellationToken).ConfigureAwait(false);
    }
}
