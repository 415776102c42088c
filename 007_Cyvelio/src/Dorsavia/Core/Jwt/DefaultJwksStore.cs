/*
 * Keeps an in-memory JSON Web Key set that is replaced as a whole on each save, with a dictionary
 * index by key ID for lookups.
 */
using Miscrosoft = Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Core.Jwt;

internal class DefaultJwksStore : IJwksStore
{
    private Dictionary<string, Miscrosoft.JsonWebKey> _keysByKeyid = new();
    private IEnumerable<Miscrosoft.JsonWebKey> _keys = new List<Miscrosoft.JsonWebKey>();

    public Task<IEnumerable<Miscrosoft.JsonWebKey>> LoadAsync()
    {
        return Task.FromResult(_keys);
    }

    public Task SaveAsync(IEnumerable<Miscrosoft.JsonWebKey> keys)
    {
        var keyList = keys.ToList();
        _keys = keyList;
        // Keys with a null or empty Kid stay in the list returned by LoadAsync but cannot be found
        // by TryGetJsonWebKeyAsync.
        _keysByKeyid = keyList.Where(k => !string.IsNullOrEmpty(k.Kid)).ToDictionary(k => k.Kid, k => k);

        return Task.CompletedTask;
    }

    public Task<(bool found, Miscrosoft.JsonWebKey? key)> TryGetJsonWebKeyAsync(string keyId)
    {
        return Task.FromResult((_keysByKeyid.TryGetValue(keyId, out var key), key));
    }
}
