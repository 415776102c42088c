namespace Cyvelio.Licensing.CyvelioJwt
{
    /// <summary>
    /// Represents the result of verifying a JWT license token, including whether the token is valid and, if not, the reason for failure.
    /// </summary>
    /// <remarks>Use this record to determine the outcome of JWT license verification and access the associated token claims or failure details. All properties are read-only and can be accessed after construction. Equality comparison uses value semantics, so two instances with the same property values are considered equal.</remarks>
    public sealed record VerificationResult(bool IsValid, string FailureReason, JwtTokenInfo Claims);
}
