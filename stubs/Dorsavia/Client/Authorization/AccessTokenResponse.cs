// Stand-in for the older Dorsavia client SDK's token reply (Dorsavia.Client.Authorization
// AccessTokenResponse and its identity token), written from DukeLicenseManager, which reads the
// user's names, the expiry and the refresh token from it.
using System.Text.Json;
using Dorsavia.Client.Util;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Client.Authorization;

public class AccessTokenResponse
{
    /// <summary>
    /// The token endpoint's reply as received; what the client stores and reads back.
    /// </summary>
    public string Json { get; private init; }

    public string AccessToken { get; private init; }
    public string RefreshToken { get; private init; }
    public int ExpiresIn { get; private init; }

    /// <summary>
    /// The identity token's user and expiry; null when the reply holds no identity token.
    /// </summary>
    public IDToken IDTokenObject { get; private init; }

    /// <summary>
    /// Reads a token endpoint reply. Its identity token must be signed by signerKey (its lifetime is
    /// left to the caller, so a stored, expired sign-in still loads); otherwise this throws.
    /// </summary>
    public static AccessTokenResponse FromJsonStringResponse(string json, SecurityKey signerKey)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var idToken = String(root, "id_token");
        return new AccessTokenResponse
        {
            Json = json,
            AccessToken = String(root, "access_token"),
            RefreshToken = String(root, "refresh_token"),
            ExpiresIn = root.TryGetProperty("expires_in", out var expiresIn) && expiresIn.ValueKind == JsonValueKind.Number ? expiresIn.GetInt32() : 0,
            IDTokenObject = idToken == null ? null : new IDToken(CryptoUtil.ValidateSignedJwt(idToken, signerKey, validateLifetime: false)),
        };
    }

    private static string String(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>
/// The claims of a validated identity token that the add-in shows.
/// </summary>
public class IDToken
{
    internal IDToken(JsonWebToken token)
    {
        Name = Claim(token, "name");
        GivenName = Claim(token, "given_name");
        FamilyName = Claim(token, "family_name");
        Expiry = token.TryGetPayloadValue<long>("exp", out var expiry) ? expiry : 0;
    }

    public string Name { get; }
    public string GivenName { get; }
    public string FamilyName { get; }

    /// <summary>
    /// Seconds since 1970-01-01 UTC; 0 when the token names no expiry.
    /// </summary>
    public long Expiry { get; }

    private static string Claim(JsonWebToken token, string name)
        => token.TryGetPayloadValue<string>(name, out var value) ? value : null;
}
