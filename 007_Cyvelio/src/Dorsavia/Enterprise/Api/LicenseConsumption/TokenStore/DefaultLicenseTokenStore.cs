/*
 * Keeps license tokens in memory, indexed twice: by lease id, and by licensed item name then lease
 * id. Save writes both indexes, Remove strips the lease from every name bucket and from the flat
 * map, and Clear empties both. Nothing outlives the instance, and disposing only sets a flag.
 */
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;

internal sealed class DefaultLicenseTokenStore : ILicenseTokenStore
{
  /// <summary>
  /// This flat index backs All, so each lease id yields exactly one token, the most recently saved.
  /// </summary>
  private readonly Dictionary<Guid, string>                                     _tokensByLeaseId        = [];
  private readonly Dictionary<string, Dictionary<Guid, string>>                 _tokensByLicensedItemName = [];
  private          bool                                                         _disposed;
  
  public IEnumerable<string> All
  {
    get => _tokensByLeaseId.Values;
  }

  public void Clear()
  {
    _tokensByLeaseId.Clear();
    _tokensByLicensedItemName.Clear();
  }
  
  public string GetByLeaseId(Guid leaseId)
  {
    // A missing lease id throws ArgumentException instead of returning null.
    var token = _tokensByLeaseId.TryGetValue(leaseId, out string? t) ? t : null;

    return token ?? throw new ArgumentException("No token found for leaseId.", nameof(leaseId));
  }

  public IEnumerable<string> GetByLicensedItemName(string licensedItemName)
  {
    ThrowHelper.ThrowIfNullOrWhitespace(licensedItemName);

    var byName = _tokensByLicensedItemName.TryGetValue(licensedItemName, out var t) ? t : null;

    // An unknown name yields an empty sequence instead of throwing.
    return byName?.Values ?? Enumerable.Empty<string>();
  }

  public void Remove(Guid leaseId)
  {
    // Every bucket is scanned because the lease id alone does not say which name it was saved
    // under.
    foreach (var byName in _tokensByLicensedItemName.Values)
    {
      byName.Remove(leaseId);
    }

    _tokensByLeaseId.Remove(leaseId);
  }

  public void Save(Guid leaseId, string licensedItemName, string licenseToken)
  {
    ThrowHelper.ThrowIfNullOrWhitespace(licensedItemName);
    ThrowHelper.ThrowIfNullOrWhitespace(licenseToken);

    if (_tokensByLicensedItemName.TryGetValue(licensedItemName, out var byName))
    {
      // Saving the same lease under a second name leaves an entry in both buckets, while the flat
      // index keeps only the latest token.
      byName[leaseId] = licenseToken;
    }
    else {
      _tokensByLicensedItemName[licensedItemName] = new() { { leaseId, licenseToken } };
    }

    _tokensByLeaseId[leaseId] = licenseToken;
  }

  private void Dispose(bool disposing)
  {
    if (!_disposed)
    {
      _disposed = true;
    }
  }

  public void Dispose()
  {
    Dispose(disposing: true);
  }
}
