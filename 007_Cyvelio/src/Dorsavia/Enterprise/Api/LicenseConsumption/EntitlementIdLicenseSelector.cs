using System;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// Select a license using an entitlement ID.
/// </summary>
public class EntitlementIdLicenseSelector : LicenseSelector
{
    /// <summary>
    /// Construct a new <see cref="EntitlementIdLicenseSelector" /> instance.
    /// </summary>
    /// <param name="value">Entitlement ID.</param>
    /// <exception cref="ArgumentOutOfRangeException">If the value is <see cref="Guid.Empty"/>.</exception>
    public EntitlementIdLicenseSelector(Guid value)
        : base("entitlementId", value)
    {
    }

    /// <summary>
    /// The tuple order is entitlement, license, owner organization, owner user, which matches how
    /// SelectorValues is deconstructed in the request builder.
    /// </summary>
    internal override (Guid?, Guid?, Guid?, Guid?) SelectorValues()
    {
        return (Value, null, null, null);
    }
}
