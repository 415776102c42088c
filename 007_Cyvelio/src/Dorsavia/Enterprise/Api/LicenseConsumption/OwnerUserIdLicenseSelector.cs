/*
 * Selects by owner user id, filling only the last tuple slot and sending the parameter as
 * ownerUserId.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public class OwnerUserIdLicenseSelector(Guid value) : LicenseSelector("ownerUserId", value)
{
  internal override (Guid? entitlementId, Guid? licenseId, Guid? ownerOrganizationId, Guid? ownerUserId) SelectorValues()
  {
    return (null, null, null, Value);
  }
}
