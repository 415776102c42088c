// Stand-in for the Dorsavia licensing SDK's access token repository and stores
// (Dorsavia.Core.Auth.TokenStore IAccessTokenRepository, AccessTokenRepository, IAccessTokenStore,
// DefaultAccessTokenStore, FileSystemAccessTokenStore), written from the facades, builders and DI
// extensions in 007_Cyvelio/src/Dorsavia.
using System.Text.Json;
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.TokenStore;

public interface IAccessTokenRepository
{
    /// <summary>
    /// The current token, read from the store on first use; null when nobody is signed in.
    /// </summary>
    Task<TokenResponse?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the current token; null signs out and removes the stored one.
    /// </summary>
    Task SetNewTokenAsync(TokenResponse? token, CancellationToken cancellationToken);
}

public interface IAccessTokenStore
{
    Task<TokenResponse?> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(TokenResponse? token, CancellationToken cancellationToken);
}

public class AccessTokenRepository : IAccessTokenRepository
{
    private readonly IAccessTokenStore _tokenStore;
    private readonly IJwtReader? _jwtReader;
    private readonly IAccessTokenRefreshService _refreshService;
    private readonly IClock _clock;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private TokenResponse? _current;
    private bool _loaded;

    public AccessTokenRepository(IAccessTokenStore tokenStore, IJwtReader? jwtReader, IAccessTokenRefreshService refreshService, IClock? clock = null)
    {
        _tokenStore = ThrowHelper.ThrowIfNull(tokenStore);
        _jwtReader = jwtReader;
        _refreshService = ThrowHelper.ThrowIfNull(refreshService);
        _clock = clock ?? new Clock();
    }

    /// <summary>
    /// A stored token is kept only if its identity token still validates against the identity
    /// provider's keys (lifetime aside); an expired access token is refreshed when it can be.
    /// </summary>
    public async Task<TokenResponse?> LoadAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_loaded)
            {
                _current = await ReadStoredAsync(cancellationToken).ConfigureAwait(false);
                _loaded = true;
            }

            if (_current is { CanRefresh: true, ExpiresAt: { } expiresAt } && expiresAt <= _clock.UtcNow())
            {
                var refreshed = await _refreshService.RefreshAsync(_current).ConfigureAwait(false);
                if (refreshed != null)
                {
                    _current = refreshed;
                    await _tokenStore.SaveAsync(refreshed, cancellationToken).ConfigureAwait(false);
                }
            }
            return _current;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetNewTokenAsync(TokenResponse? token, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _current = token;
            _loaded = true;
            await _tokenStore.SaveAsync(token, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<TokenResponse?> ReadStoredAsync(CancellationToken cancellationToken)
    {
        var stored = await _tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (stored == null || _jwtReader == null || string.IsNullOrEmpty(stored.IdToken))
        {
            return stored;
        }
        try
        {
            var claims = await _jwtReader.ParseAsync(stored.IdToken, validateLifetime: false).ConfigureAwait(false);
            return stored with { User = TokenUser.FromClaims(claims) };
        }
        catch (ArgumentException)
        {
            // An identity token that no longer validates is dropped, as if nobody were signed in.
            await _tokenStore.SaveAsync(null, cancellationToken).ConfigureAwait(false);
            return null;
        }
    }
}

/// <summary>
/// Keeps the token in memory only, for the life of the process.
/// </summary>
public class DefaultAccessTokenStore : IAccessTokenStore
{
    private TokenResponse? _token;

    public Task<TokenResponse?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(_token);

    public Task SaveAsync(TokenResponse? token, CancellationToken cancellationToken)
    {
        _token = token;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Keeps the token as JSON in "{root}/{appName}/authn/access_token.json", protected when a
/// protector is given.
/// </summary>
public class FileSystemAccessTokenStore : IAccessTokenStore
{
    private const string Subfolder = "authn";
    private const string FileName = "access_token.json";

    private readonly IFileSystem _fileSystem;
    private readonly IAccessTokenProtector? _protector;
    private readonly string _folder;
    private readonly string _path;

    /// <summary>
    /// Under the user's local application data.
    /// </summary>
    public FileSystemAccessTokenStore(string appName, IFileSystem fileSystem, IConfig config, IAccessTokenProtector? protector)
        : this(appName, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), config, fileSystem, protector)
    {
    }

    /// <summary>
    /// Under the configured TokenPath, or the user's local application data, with no app folder.
    /// </summary>
    public FileSystemAccessTokenStore(IConfig config, IFileSystem fileSystem, IAccessTokenProtector? protector)
        : this(null, string.IsNullOrWhiteSpace(config.TokenPath) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : config.TokenPath, config, fileSystem, protector)
    {
    }

    public FileSystemAccessTokenStore(string? appName, string rootFolderPath, IConfig config, IFileSystem fileSystem, IAccessTokenProtector? protector)
    {
        ThrowHelper.ThrowIfNull(config);
        ThrowHelper.ThrowIfNullOrWhitespace(rootFolderPath);
        _fileSystem = ThrowHelper.ThrowIfNull(fileSystem);
        _protector = protector;
        var root = string.IsNullOrWhiteSpace(appName) ? rootFolderPath : fileSystem.Combine(rootFolderPath, appName);
        _folder = fileSystem.Combine(root, Subfolder);
        _path = fileSystem.Combine(_folder, FileName);
    }

    public async Task<TokenResponse?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        var contents = await _fileSystem.ReadAllTextAsync(_path).ConfigureAwait(false);
        var json = _protector?.Unprotect(contents) ?? contents;
        return JsonSerializer.Deserialize<TokenResponse>(json);
    }

    public Task SaveAsync(TokenResponse? token, CancellationToken cancellationToken)
    {
        if (token == null)
        {
            if (File.Exists(_path))
            {
                _fileSystem.Delete(_path);
            }
            return Task.CompletedTask;
        }
        _fileSystem.CreateDirectory(_folder);
        var json = JsonSerializer.Serialize(token);
        _fileSystem.WriteAllText(_path, _protector?.Protect(json) ?? json);
        return Task.CompletedTask;
    }
}
