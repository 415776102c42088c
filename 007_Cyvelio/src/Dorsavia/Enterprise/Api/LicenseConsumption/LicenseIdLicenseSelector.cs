/*
 * Selects a license by its id: it sends the parameter as licenseId and fills only the licenseId
 * slot of the tuple.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public class LicenseIdLicenseSelector(Guid value) : LicenseSelector("licenseId", value)
{
  internal override (Guid? entitlementId, Guid? licenseId, Guid? ownerOrganizationId, Guid? ownerUserId) SelectorValues()
  {
    return (null, Value, null, null);
  }
}
