/*
 * Base for selectors that pick licenses by one GUID. Each subclass supplies the query parameter
 * name, which Parameter pairs with the value's string form, and fills one of the four id slots in
 * SelectorValues.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public abstract class LicenseSelector
{
  private readonly string _parameterName;

  internal static IEnumerable<string> ParameterNames
  {
    get
    {
      return ["entitlementId", "licenseId", "ownerUserId", "ownerOrganizationId"];
    }
  }
  
  protected LicenseSelector(string parameterName, Guid value)
  {
    _parameterName = parameterName;

    // Guid.Empty is rejected, so every selector carries a real id. The message names the
    // parameter, for example "licenseId cannot be empty".
    if (value == Guid.Empty)
    {
      throw new ArgumentOutOfRangeException(nameof(value), $"{parameterName} cannot be empty");
    }

    Value = value;
  }

  public Guid Value { get; }

  internal abstract (Guid? entitlementId, Guid? licenseId, Guid? ownerOrganizationId, Guid? ownerUserId) SelectorValues();
  
  internal KeyValuePair<string, string> Parameter()
  {
    return new(_parameterName, Value.ToString());
  }
}
