namespace Cyvelio.Licensing.CyvelioJwt;

/// <summary>
/// Decoded view of a licence JWT payload.
/// </summary>
public sealed record JwtTokenInfo(
    string?  Sub,
    string?  ClientName,
    string?  Audience,
    string?  Issuer,
    string?  MachineId,
    string?  Jti,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? Expiry,
    DateTimeOffset? NotBefore,
    IReadOnlyDictionary<string, string>? CustomClaims);
