/*
 * Validates a signed license JWT in a fixed order and returns a VerificationResult carrying a
 * success flag, a readable failure reason and the decoded claims. The payload is decoded first
 * without any checks, so that claims are available even on failure. The PEM public key is then
 * imported, and JsonWebTokenHandler checks issuer, audience, lifetime and signature. Only after
 * that passes is the machine_id claim compared with the current machine id from the injected
 * IMachineIdProvider.
 */
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Cyvelio.Licensing.CyvelioJwt;

// Validates a Cyvelio-signed license JWT against an embedded RSA public
// key. Issuer and audience must match the license generator's output,
// the signature must verify under the embedded PEM, and the expiry must
// not have passed. Every check must succeed for the consumer to proceed.
public sealed class CyvelioJwtVerifier
{
    /// <summary>
    /// Issuer and audience must equal these strings exactly for ValidateTokenAsync to succeed.
    /// </summary>
    public const string ExpectedIssuer = "cyvelio-license-generator";
    public const string ExpectedAudience = "cyvelio-groundmodel";

    private readonly string _publicKeyPem;
    private readonly IMachineIdProvider _machineIdProvider;

    public CyvelioJwtVerifier(string publicKeyPem, IMachineIdProvider machineIdProvider)
    {
        _publicKeyPem = publicKeyPem;
        _machineIdProvider = machineIdProvider;
    }

    public async Task<VerificationResult> VerifyAsync(string token)
    {
        // May be null for a malformed token; that null is passed into every result.
        var claims = TryDecodeClaims(token);

        RsaSecurityKey key;
        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(_publicKeyPem.AsSpan());
            // Only the public parameters are exported into the security key, so the RSA instance
            // can be disposed when the try block ends.
            key = new RsaSecurityKey(rsa.ExportParameters(false));
        }
        catch (Exception ex)
        {
            // A bad or empty PEM becomes a failed result instead of an exception.
            return new VerificationResult(false, $"Public key could not be loaded: {ex.Message}", claims);
        }

        // With a five-minute ClockSkew, a token whose exp passed up to five minutes ago is still
        // accepted, and nbf is treated just as loosely.
        var parameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = ExpectedIssuer,
            ValidateAudience = true,
            ValidAudience = ExpectedAudience,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = key,
            ClockSkew = TimeSpan.FromMinutes(5),
        };

        var tokenHandler = new JsonWebTokenHandler();
        var result = await tokenHandler.ValidateTokenAsync(token, parameters).ConfigureAwait(false);
        if (!result.IsValid)
        {
            return new VerificationResult(false, MapFailure(result.Exception), claims);
        }

        // Machine-lock check runs after the cryptographic validation
        // so the machine_id claim has already been verified.
        var tokenMachineId = claims?.MachineId;
        // A missing, empty or "*" machine_id leaves the token unbound, and it passes on any
        // machine.
        if (!string.IsNullOrEmpty(tokenMachineId) &&
            tokenMachineId != "*")
        {
            var currentMachineId = _machineIdProvider.GetMachineId();
            // The comparison is ordinal, so ids that differ only in case are rejected. A null
            // current id never matches and is reported as "<unknown>".
            if (!string.Equals(tokenMachineId, currentMachineId, StringComparison.Ordinal))
            {
                return new VerificationResult(
                    false,
                    $"Token is bound to a different machine (token: {tokenMachineId}, current: {currentMachineId ?? "<unknown>"})",
                    claims);
            }
        }

        return new VerificationResult(true, null, claims);
    }

    /// <summary>
    /// Known validation exceptions get fixed messages. Any other exception returns its own message,
    /// and a null exception gets a generic reason.
    /// </summary>
    private static string MapFailure(Exception? ex) => ex switch
    {
        SecurityTokenExpiredException expired
            => $"Token expired on {expired.Expires:yyyy-MM-dd HH:mm:ss} UTC",
        SecurityTokenInvalidSignatureException
            => "Invalid signature — token may have been tampered with",
        SecurityTokenInvalidIssuerException
            => "Token was not issued by Cyvelio",
        SecurityTokenInvalidAudienceException
            => "Token is not valid for Ground Model",
        null => "Validation failed (no exception detail)",
        _ => ex.Message,
    };

    // Decode the JWT payload directly so claim metadata is available
    // even when validation fails. Not used for any security decision
    // before the signature has been verified.
    private static JwtTokenInfo? TryDecodeClaims(string? token)
    {
        // The token must have exactly three dot-separated segments; anything else yields null.
        if (string.IsNullOrEmpty(token)) return null;

        var segments = token.Split('.');
        if (segments.Length != 3) return null;

        try
        {
            var payloadBytes = Base64UrlDecode(segments[1]);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
            var root = doc.RootElement;
            var extras = new Dictionary<string, string>();
            // Registered claims go into typed fields. Every other top-level property is kept in
            // CustomClaims as its string value, or as raw JSON text for non-strings.
            var knownKeys = new HashSet<string>
            {
                "sub", "client_name", "aud", "iss", "machine_id", "jti", "iat", "exp", "nbf",
            };
            foreach (var prop in root.EnumerateObject())
            {
                if (!knownKeys.Contains(prop.Name))
                {
                    extras[prop.Name] = prop.Value.ToString();
                }
            }
            return new JwtTokenInfo(
                Sub: StringClaim(root, "sub"),
                ClientName: StringClaim(root, "client_name"),
                Audience: StringClaim(root, "aud"),
                Issuer: StringClaim(root, "iss"),
                MachineId: StringClaim(root, "machine_id"),
                Jti: StringClaim(root, "jti"),
                IssuedAt: UnixTimeClaim(root, "iat"),
                Expiry: UnixTimeClaim(root, "exp"),
                NotBefore: UnixTimeClaim(root, "nbf"),
                CustomClaims: extras);
        }
        catch
        {
            // Any decode error discards all claims: bad base64, invalid JSON, a non-object root,
            // or an iat/exp/nbf that is not a JSON number (TryGetInt64 throws on those).
            return null;
        }
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops. For example, a 3-character segment gets one
        // "=", and a 2-character segment gets "==". A length with remainder 1 gets no padding, so
        // FromBase64String throws.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Non-string values, such as an aud given as an array, come back as null.
    /// </summary>
    private static string? StringClaim(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Expects whole seconds since the Unix epoch; a fractional number such as 1.5 fails
    /// TryGetInt64 and gives null.
    /// </summary>
    private static DateTimeOffset? UnixTimeClaim(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.TryGetInt64(out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;
}
