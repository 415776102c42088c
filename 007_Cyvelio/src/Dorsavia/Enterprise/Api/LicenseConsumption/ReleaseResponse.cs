/*
 * Represents a successful release read from JWT claims. The claim named after the lease id must
 * parse as the boolean true.
 */
using System.Globalization;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public class ReleaseResponse : SuccessResponse
{
  internal ReleaseResponse(string rawJwt, string leaseId, IDictionary<string, string> claims) : base(rawJwt, claims)
  {
    if (!claims.TryGetValue(leaseId, out var value))
    {
      throw new ArgumentException("Lease id not found as a claim", nameof(leaseId));
    }

    // Boolean.TryParse ignores case and surrounding whitespace, so "True" passes, while "1" or
    // "yes" is rejected here.
    if (!Boolean.TryParse(value, out var released))
    {
      throw new ArgumentException("Released leaseId claim is in invalid format", nameof(claims));
    }

    IsReleased = released;

    if (!IsReleased)
    {
      throw new ArgumentException("Released leaseId claim contains invalid value 'false'", nameof(claims));
    }

    // Parsed last, so a lease id string that is not a GUID makes Guid.Parse throw even after the
    // claim checks pass.
    LeaseId = Guid.Parse(leaseId, CultureInfo.InvariantCulture);
  }

  public bool IsReleased { get; private set; }
  public Guid LeaseId { get; private set; }
}
