// Stand-in for the older Dorsavia client SDK's token reply (Dorsavia.Client.Authorization
// AccessTokenResponse and its identity token), written from DukeLicenseManager, which reads the
// user's names, the expiry and the refresh token from it. The sign-in service is not here: no reply
// is ever read.
using System.Security.Authentication;
using Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Client.Authorization;

public class AccessTokenResponse
{
    public string RefreshToken { get; }
    public int ExpiresIn { get; }
    public IDToken IDTokenObject { get; }

    /// <summary>
    /// Always throws: no token reply is accepted here.
    /// </summary>
    public static AccessTokenResponse FromJsonStringResponse(string json, SecurityKey signerKey)
        => throw new AuthenticationException("Token reply refused: the older client SDK's sign-in service is not here.");
}

/// <summary>
/// The claims of an identity token that the add-in shows.
/// </summary>
public class IDToken
{
    public string Name { get; }
    public string GivenName { get; }
    public string FamilyName { get; }

    /// <summary>
    /// Seconds since 1970-01-01 UTC.
    /// </summary>
    public long Expiry { get; }
}
