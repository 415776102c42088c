using Microsoft.IdentityModel.Tokens;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Jwt;

/// <summary>
/// Default implementation of <see cref="IJwksProvider"/>. Uses <see cref="IJwksStore"/> as the cache for 
/// JSON Web Keys. If store is empty or cache misses when looking up JWK by key id, JSON Web Key set is refreshed 
/// from the provided configuration URL.
/// </summary>
internal class DefaultJwksProvider : IJwksProvider
{
    private readonly IJwksStore _store;
    private readonly Func<IJwksApi> _jwksApiFactoryMethod;

    /// <summary>
    /// Creates a JKSProvider instance.
    /// </summary>
    /// <param name="store">Key cache to use.</param>
    /// <param name="jwksApiFactoryMethod">Factory method to create JWKS API client.</param>
    public DefaultJwksProvider(IJwksStore store, Func<IJwksApi> jwksApiFactoryMethod)
    {
        _store = ThrowHelper.ThrowIfNull(store);
        _jwksApiFactoryMethod = ThrowHelper.ThrowIfNull(jwksApiFactoryMethod);
    }

    /// <summary>
    /// Refresh JKWS contents from the configured API.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException">Throw if Json Web Key Set API returns no keys.</exception>
    private async Task<IEnumerable<JsonWebKey>> RefreshStoreContentsFromApiAsync()
    {
        // A fresh API client is built on every refresh through the factory.
        var jwks = await _jwksApiFactoryMethod().GetJwksAsync().ConfigureAwait(false);
        // An empty key set fails here and is never saved. This keeps the store from caching an
        // empty set that would look like a miss forever.
        if (!jwks.Keys.Any())
        {
            throw new InvalidOperationException("No signing keys returned from JWKS endpoint");
        }

        await _store.SaveAsync(jwks.Keys).ConfigureAwait(false);
        return jwks.Keys;
    }

    public async Task<Jwks> GetJwksAsync()
    {
        var keys = new List<JsonWebKey>();
        // Cached keys are used as they are. The API is contacted only when the store is empty, so
        // stale keys stay in use until a key id lookup misses.
        var cachedKeys = await _store.LoadAsync().ConfigureAwait(false);
        keys.AddRange(cachedKeys);
        if (keys.Count == 0)
        {
            var refreshedKeys = await RefreshStoreContentsFromApiAsync().ConfigureAwait(false);
            keys.AddRange(refreshedKeys);
        }

        return new Jwks(keys);
    }

    public async Task<IEnumerable<JsonWebKey>> GetKeysByKeyIdAsync(string kid)
    {
        var keys = await _store.LoadAsync().ConfigureAwait(false);

        // apiCalled limits the work to at most one API refresh per lookup. An unknown kid on an
        // empty store does not fetch twice.
        var apiCalled = false;
        if (!keys.Any())
        {
            await RefreshStoreContentsFromApiAsync().ConfigureAwait(false);
            apiCalled = true;
        }

        var (found, key) = await _store.TryGetJsonWebKeyAsync(kid).ConfigureAwait(false);
        if (found)
        {
            return [key!];
        }

        // When the cache was already populated, a miss may mean the issuer has rotated keys. The
        // code refreshes once and retries the lookup.
        if (!apiCalled)
        {
            await RefreshStoreContentsFromApiAsync().ConfigureAwait(false);
            (found, key) = await _store.TryGetJsonWebKeyAsync(kid).ConfigureAwait(false);
            if (found)
            {
                return [key!];
            }
        }

        // If no key matches, the result is an empty array rather than null.
        return Array.Empty<JsonWebKey>();
    }
}
