/*
 * Base success response built from JWT claims. It records the sub claim as a GUID when present and
 * leaves Subject null otherwise.
 */
using System.Globalization;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public class SuccessResponse : LicenseConsumptionApiResponse
{
  protected internal const string SUB = "sub";

  internal SuccessResponse(string rawJwt, IDictionary<string, string> claims) : base(rawJwt, claims)
  {
    if (claims.TryGetValue(SUB, out var subject))
    {
      // A sub claim that is not a GUID makes Guid.Parse throw.
      Subject = Guid.Parse(subject, CultureInfo.InvariantCulture);
    }
  }

  public Guid? Subject { get; private set; }
}
