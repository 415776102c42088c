/*
 * Selects by owner organization id, filling only the third tuple slot and sending the parameter as
 * ownerOrganizationId.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public class OwnerOrganizationIdLicenseSelector(Guid value) : LicenseSelector("ownerOrganizationId", value)
{
  internal override (Guid? entitlementId, Guid? licenseId, Guid? ownerOrganizationId, Guid? ownerUserId) SelectorValues()
  {
    return (null, null, Value, null);
  }
}
