/*
 * Consumption options extended with an optional lease id.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public class LicenseRenewalOptions : LicenseConsumptionOptions
{
  public Guid? LeaseId { get; set; }
}
