// Stand-in for the Dorsavia licensing SDK's token providers (Dorsavia.Core.Auth.TokenStore
// IAccessTokenProvider, IIdTokenProvider, AccessTokenProvider, IdTokenProvider), which the
// authorization message handlers in 007_Cyvelio/src/Dorsavia/Core/Auth ask for the header value.
using Dorsavia.Core.Config;
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.TokenStore;

public interface IAccessTokenProvider
{
    Task<string?> GetAccessTokenAsync();
}

public interface IIdTokenProvider
{
    Task<string?> GetIdTokenAsync();
}

/// <summary>
/// Hands out the current token set, refreshing it shortly before the access token expires so a
/// request does not leave with a token that lapses on the way.
/// </summary>
public abstract class TokenProvider
{
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(30);

    private readonly IAccessTokenRepository _repository;
    private readonly IAccessTokenRefreshService _refreshService;
    private readonly IClock _clock;

    protected TokenProvider(IAccessTokenRepository repository, IAccessTokenRefreshService refreshService, IClock clock, IOidcConfig config)
    {
        _repository = ThrowHelper.ThrowIfNull(repository);
        _refreshService = ThrowHelper.ThrowIfNull(refreshService);
        _clock = clock ?? new Clock();
        ThrowHelper.ThrowIfNull(config);
    }

    protected async Task<TokenResponse?> CurrentTokenAsync()
    {
        var token = await _repository.LoadAsync(CancellationToken.None).ConfigureAwait(false);
        if (token is { CanRefresh: true, ExpiresAt: { } expiresAt } && expiresAt - RefreshMargin <= _clock.UtcNow())
        {
            var refreshed = await _refreshService.RefreshAsync(token).ConfigureAwait(false);
            if (refreshed != null)
            {
                await _repository.SetNewTokenAsync(refreshed, CancellationToken.None).ConfigureAwait(false);
                token = refreshed;
            }
        }
        return token;
    }
}

public class AccessTokenProvider(IAccessTokenRepository repository, IAccessTokenRefreshService refreshService, IClock clock, IOidcConfig config)
    : TokenProvider(repository, refreshService, clock, config), IAccessTokenProvider
{
    public async Task<string?> GetAccessTokenAsync() => (await CurrentTokenAsync().ConfigureAwait(false))?.AccessToken;
}

public class IdTokenProvider(IAccessTokenRepository repository, IAccessTokenRefreshService refreshService, IClock clock, IOidcConfig config)
    : TokenProvider(repository, refreshService, clock, config), IIdTokenProvider
{
    public async Task<string?> GetIdTokenAsync() => (await CurrentTokenAsync().ConfigureAwait(false))?.IdToken;
}
