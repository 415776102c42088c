using System.Collections.Generic;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// License consumption API response for a failed consumption of a requested licensed item.
/// </summary>
public class ErrorResponse : LicenseConsumptionApiResponse
{
    /// <summary>
    /// Each claim key is the failed item name followed by one of these suffixes.
    /// </summary>
    private const string ERROR_TECHNICAL_SUFFIX = "_errorTechnical";
    private const string ERROR_KEY_SUFFIX = "_errorKey";
    private const string ERROR_CODE_SUFFIX = "_errorCode";
    private const string ERROR_MESSAGE_SUFFIX = "_errorMessage";

    /// <summary>
    /// Construct a new <see cref="ErrorResponse" /> instance.
    /// </summary>
    /// <param name="rawJwt">The raw JWT received.</param>
    /// <param name="failedItem">The failed license item name.</param>
    /// <param name="claims">JWT claims.</param>
    internal ErrorResponse(string rawJwt, string failedItem, IDictionary<string, string> claims)
        : base(rawJwt, claims)
    {
        // All four claims are read with the indexer, so a missing one throws KeyNotFoundException;
        // for item "pro" the keys are "pro_errorTechnical" and so on.
        this.ErrorTechnical = claims[failedItem + ERROR_TECHNICAL_SUFFIX];
        this.ErrorKey = claims[failedItem + ERROR_KEY_SUFFIX];
        this.ErrorCode = claims[failedItem + ERROR_CODE_SUFFIX];
        this.ErrorMessage = claims[failedItem + ERROR_MESSAGE_SUFFIX];
        this.FailedItem = failedItem;
    }

    /// <summary>
    /// Description of the error.
    /// </summary>
    public string? ErrorTechnical { get; private set; }

    /// <summary>
    /// A (short) constant for the issue reported.
    /// </summary>
    public string? ErrorKey { get; private set; }

    /// <summary>
    /// A (short) error code for the issue reported.
    /// </summary>
    public string? ErrorCode { get; private set; }

    /// <summary>
    /// A localized error message.
    /// </summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// The failed item ID.
    /// </summary>
    public string FailedItem { get; private set;}
}
