using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// License consumption API response for a successful consumption of a requested licensed item.
/// </summary>
public class ConsumeResponse : SuccessResponse
{
    private const string LEASE_ID = "jti";
	private const string LICENSE_ID = "lic";
	private const string VALIDITY_START_TIME = "ibb";
	private const string HARDWARE_ID = "hw";
	private const string RECOMMENDED_REFRESH_TIME = "rfr";
	private const string VALIDITY_END_TIME = "ibe";
	private const string VERSION = "ver";
	private const string LICENSE_PROPERTIES = "licenseProperties";
    /// <summary>
    /// Construct a new <see cref="ConsumeResponse" /> instance.
    /// </summary>
    /// <param name="rawJwt">The raw JWT received.</param>
    /// <param name="licensedItemName">Licensed item name.</param>
    /// <param name="claims">JWT claims.</param>
    internal ConsumeResponse(string rawJwt, string licensedItemName, IDictionary<string, string> claims)
        : base(rawJwt, claims)
    {
        // The claim named after the licensed item must be present and parse as true; false or any
        // other value means this is not a success response.
        if (!claims.TryGetValue(licensedItemName, out var value))
        {
            throw new ArgumentException("Claim '" + licensedItemName + "' not found");
        }
        // TryParse accepts "true" or "True"; any other text, and "false", throw.
        if (!(bool.TryParse(value, out var value2) && value2))
        {
            throw new ArgumentException($"Unexpected claim value ('{value}') for licensed item '{licensedItemName}')", nameof(claims));
        }

        LicensedItemName = licensedItemName;
        // Lease id, license id, validity start and refresh time are mandatory; a missing or
        // malformed value throws and stops construction.
        LeaseId = GetMandatoryClaimValueAsGuid(claims, LEASE_ID);
        LicenseId = GetMandatoryClaimValueAsGuid(claims, LICENSE_ID);
        // Times are Unix seconds, so "1700000000" becomes 2023-11-14T22:13:20Z.
        LicenseValidityStartTime = GetMandatoryClaimValueAsDateTimeOffset(claims, VALIDITY_START_TIME);
        HardwareId = GetClaimValue(claims, HARDWARE_ID);
        RecommendedRefreshTime = GetMandatoryClaimValueAsDateTimeOffset(claims, RECOMMENDED_REFRESH_TIME);
        // A missing end time is kept as null, which marks an open-ended validity.
        LicenseValidityEndTime = GetClaimAsDateTimeOffset(claims, VALIDITY_END_TIME);
        Version = GetClaimValue(claims, VERSION);
        var props = GetClaimValue(claims, LICENSE_PROPERTIES);
        if (props != null)
        {
            // The properties claim holds a JSON object whose values must all be strings, or
            // deserialization throws.
            this.LicenseProperties = JsonSerializer.Deserialize<IDictionary<string, string>>(props);
        }
    }

    private static string GetMandatoryClaimValue(IDictionary<string, string> claims, string claim)
    {
        if (!claims.TryGetValue(claim, out var value))
        {
            throw new ArgumentException("Missing mandatory claim '" + claim + "'", nameof(claims));
        }
        return value;
    }

    private static Guid GetMandatoryClaimValueAsGuid(IDictionary<string, string> claims, string claim)
    {
        // A value that is present but not a valid GUID throws FormatException here, not
        // ArgumentException.
        return Guid.Parse(GetMandatoryClaimValue(claims, claim), CultureInfo.InvariantCulture);
    }

    private static DateTimeOffset GetMandatoryClaimValueAsDateTimeOffset(IDictionary<string, string> claims, string claim)
    {
        return DateTimeOffset.FromUnixTimeSeconds(long.Parse(GetMandatoryClaimValue(claims, claim), CultureInfo.InvariantCulture));
    }

    private static string? GetClaimValue(IDictionary<string, string> claims, string claim)
    {
        claims.TryGetValue(claim, out var value);
        return value;
    }

    private static DateTimeOffset? GetClaimAsDateTimeOffset(IDictionary<string, string> claims, string claim)
    {
        var v = GetClaimValue(claims, claim);
        if (v != null)
        {
            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(v, CultureInfo.InvariantCulture));
        }

        return null;
    }

    /// <summary>
    /// The lease id associated with the issued license.
    /// </summary>
    public Guid LeaseId { get; private set; }

    /// <summary>
    /// The license id associated with the issued license.
    /// </summary>
    public Guid LicenseId { get; private set; }

    /// <summary>
    /// Start time for the license validity period.
    /// </summary>
    public DateTimeOffset LicenseValidityStartTime { get; private set; }

    /// <summary>
    /// End time for the license validity period, or null if open ended.
    /// </summary>
    public DateTimeOffset? LicenseValidityEndTime { get; private set; }

    /// <summary>
    /// Licensed item name.
    /// </summary>
    public string LicensedItemName { get; private set; }

    /// <summary>
    /// Identifier of the hardware (device or container) which license availability was checked for.
    /// </summary>
    public string? HardwareId { get; private set; }

    /// <summary>
    /// Recommended time for refreshing/reborrowing the license.
    /// </summary>
    public DateTimeOffset RecommendedRefreshTime { get; private set; }

    /// <summary>
    /// License configuration version (revision number).
    /// </summary>
    public string? Version { get; private set; }

    /// <summary>
    /// Additional properties for the license.
    /// </summary>
    public IDictionary<string, string>? LicenseProperties { get; private set; }
}
