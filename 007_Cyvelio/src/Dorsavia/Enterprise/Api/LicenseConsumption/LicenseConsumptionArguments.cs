using System;
using System.Linq;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// Arguments for license consumption requests for each licensed item (product variant, module, etc...).
/// </summary>
public class LicenseConsumptionArguments
{
    /// <summary>
    /// Name of the licensed item to request.
    /// </summary>
    public string? LicensedItemName { get; set; }

    /// <summary>
    /// Resource owner organization ID.
    /// </summary>
    public Guid? OwnerOrganizationId { get; set; }

    /// <summary>
    /// Resource owner user ID.
    /// </summary>
    public Guid? OwnerUserId { get; set; }

    /// <summary>
    /// ID of an entitlement from which to claim the license.
    /// </summary>
    public Guid? EntitlementId { get; set; }

    /// <summary>
    /// ID of a specific license requested.
    /// </summary>
    public Guid? LicenseId { get; set; }

    /// <summary>
    /// Lease ID, required for renewing.
    /// </summary>
    public Guid? LeaseId { get; set; }

    /// <summary>
    /// Validate this instance as candidate borrow request argument.
    /// </summary>
    /// <returns>Null if this instance is valid, or a validation exception.</returns>
    internal Exception? ValidateForConsumption()
    {
        if (string.IsNullOrWhiteSpace(LicensedItemName))
        {
            return new InvalidOperationException($"LicensedItemName cannot be null, empty, or whitespace");
        }

        // At most one of the four scoping ids may be set on each item, matching the
        // single-selector rule applied at the top level.
        if (new[] {OwnerOrganizationId, OwnerUserId, EntitlementId, LicenseId}.Where(x => x != null).Count() > 1)
        {
            return new InvalidOperationException($"Only one of OwnerOrganizationId, OwnerUserId, EntitlementId, or LicenseId can be specified");
        }

        return null;
    }

    /// <summary>
    /// Validate this instance as candidate renew request argument.
    /// </summary>
    /// <param name="topLevelLeaseId">Top level lease ID, if null, this instance should contain a lease ID.</param>
    /// <returns>Null if this instance is valid, or a validation exception.</returns>
    internal Exception? ValidateForRenew(Guid? topLevelLeaseId)
    {
        // Renewal needs a lease id, either on the options or on each item.
        if (topLevelLeaseId == null && LeaseId == null)
        {
            return new InvalidOperationException($"LeaseId is required for renewing license consumptions");
        }

        return ValidateForConsumption();
    }

    private static string ResolveFragment(Guid? propValue, Guid? paramValue, string paramName)
    {
        // An id is emitted only when it is set and differs from the top-level value, so matching
        // values are not sent twice.
        if (propValue != null && propValue != paramValue)
        {
            return $";{paramName}={propValue}";
        }

        return string.Empty;
    }

    /// <summary>
    /// To string for query parameters, combining these instance values with provided values.
    /// </summary>
    /// <param name="organizationId">Resource owner organization ID.</param>
    /// <param name="userId">Resource owner user ID.</param>
    /// <param name="entitlementId">ID of an entitlement from which to claim the license.</param>
    /// <param name="licenseId">ID of a specific licence requested.</param>
    /// <param name="leaseId">Lease ID, required for renewing.</param>
    /// <returns>Licensed item query fragment.</returns>
    internal string ToLicensedItemFragment(Guid? organizationId = default, Guid? userId = default, Guid? entitlementId = default, Guid? licenseId = default, Guid? leaseId = default)
    {
        var leaseFragment = ResolveFragment(LeaseId, leaseId, "leaseId");
        var organisationFragment = ResolveFragment(OwnerOrganizationId, organizationId, "ownerOrganizationId");
        var userFragment = ResolveFragment(OwnerUserId, userId, "ownerUserId");
        var entitlementFragment = ResolveFragment(EntitlementId, entitlementId, "entitlementId");
        var licenseFragment = ResolveFragment(LicenseId, licenseId, "licenseId");

        var allFragments = $"{leaseFragment}{organisationFragment}{userFragment}{entitlementFragment}{licenseFragment}";
        // "pro" with leaseId X gives "pro=;leaseId=X"; with nothing to add it is just "pro".
        var separator = allFragments.Length == 0 ? "" : "=";
        return LicensedItemName + separator + allFragments;
    }
}
