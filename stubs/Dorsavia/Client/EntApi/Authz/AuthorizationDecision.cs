// Stand-in for the older Dorsavia client SDK's licence decision (Dorsavia.Client.EntApi.Authz
// AuthorizationDecision), written from DukeLicenseManager's AuthorizationDecisionItem, which reads
// the grant, expiry, error and jti claims from it.
using System.Text.Json;
using Dorsavia.Client.Util;
using Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Client.EntApi.Authz;

/// <summary>
/// The claims of one decision token signed by the licence server: true/false, strings and numbers
/// as bool, string and long (or double).
/// </summary>
public class AuthorizationDecision
{
    private readonly Dictionary<string, object> _claims = new();

    /// <summary>
    /// The claim's value; null when the decision does not hold it.
    /// </summary>
    public object this[string name] => _claims.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// A decision token whose signature is not the signer key's, or whose lifetime has passed,
    /// throws.
    /// </summary>
    internal static AuthorizationDecision FromJwt(string token, SecurityKey signerKey)
    {
        var jwt = CryptoUtil.ValidateSignedJwt(token, signerKey, validateLifetime: true);
        using var payload = JsonDocument.Parse(Base64UrlEncoder.Decode(jwt.EncodedPayload));
        var decision = new AuthorizationDecision();
        foreach (var claim in payload.RootElement.EnumerateObject())
        {
            decision._claims[claim.Name] = claim.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => claim.Value.GetString(),
                JsonValueKind.Number => claim.Value.TryGetInt64(out var whole) ? whole : claim.Value.GetDouble(),
                JsonValueKind.Null => null,
                _ => claim.Value.GetRawText(),
            };
        }
        return decision;
    }
}
