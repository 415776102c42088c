using System;
using System.Collections.Generic;
using System.Globalization;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// Base for license consumption API responses.
/// </summary>
public class LicenseConsumptionApiResponse
{
	protected internal const string ISS = "iss";
	protected internal const string IAT = "iat";
	protected internal const string EXP = "exp";

    /// <summary>
    /// Construct a new <see cref="LicenseConsumptionApiResponse" /> instance.
    /// </summary>
    /// <param name="rawJwt">The raw JWT received.</param>
    /// <param name="claims">JWT claims.</param>
    protected internal LicenseConsumptionApiResponse(string rawJwt, IDictionary<string, string> claims)
    {
        // The raw token is stored as given and is not checked here.
        ThrowHelper.ThrowIfNull(claims);
        this.RawJwt = rawJwt;
        this.Claims = claims;
        // The standard iss, iat and exp claims are all optional; when present, iat and exp must be
        // Unix seconds or long.Parse throws.
        if (claims.TryGetValue(ISS, out var iss))
        {
            this.Issuer = iss;
        }
        if (claims.TryGetValue(IAT, out var iat))
        {
            this.IssuedAt = DateTimeOffset.FromUnixTimeSeconds(long.Parse(iat, CultureInfo.InvariantCulture));
        }
        if (claims.TryGetValue(EXP, out var exp))
        {
            this.Expiry = DateTimeOffset.FromUnixTimeSeconds(long.Parse(exp, CultureInfo.InvariantCulture));
        }
    }

	/// <summary>
	/// The raw JWT response.
	/// </summary>
	internal string RawJwt { get; private set; }

    /// <summary>
    /// The issuer of the license response.
    /// </summary>
    public string? Issuer { get; private set; }

    /// <summary>
    /// Time that the license was issued.
    /// </summary>
    public DateTimeOffset? IssuedAt { get; private set; }

    /// <summary>
    /// Time that the issued license expires (at latest).
    /// </summary>
    public DateTimeOffset? Expiry { get; private set; }

    /// <summary>
    /// JWT claims for the response.
    /// </summary>
    public IDictionary<string, string> Claims { get; private set; }
}
