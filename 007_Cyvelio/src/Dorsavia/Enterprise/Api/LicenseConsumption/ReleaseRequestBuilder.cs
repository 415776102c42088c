/*
 * Builds a release request from lease ids gathered across calls. Empty GUIDs are rejected when
 * added, and an empty list is rejected at validation.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

internal sealed class ReleaseRequestBuilder : BaseRequestBuilder<ReleaseRequestBuilder>
{
  private readonly List<Guid> _leaseIds = [];
  
  internal ReleaseRequestBuilder WithLeaseIds(IEnumerable<Guid> leaseIds)
  {
    if (leaseIds.Any(x => x == Guid.Empty)) {
      throw new ArgumentException("List cannot contain any empty GUIDs");
    }

    // Calls accumulate and duplicates are kept. A failed check adds nothing, because the check
    // runs first.
    _leaseIds.AddRange(leaseIds);

    return this;
  }

  protected override string BuildQueryParameters()
  {
    // Ids are joined with '&', so two leases give "release&id1&id2".
    var ids = string.Join("&", _leaseIds);
    
    return $"release&{ids}";
  }

  protected override void Validate()
  {
    // The base checks run before the lease-count check.
    base.Validate();

    if (_leaseIds.Count == 0)
    {
      throw new InvalidOperationException("Cannot release without at least one leaseId");
    }
  }
}
