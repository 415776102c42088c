using Microsoft.IdentityModel.Tokens;
using System.Text.Json.Serialization;

namespace Dorsavia.Core.Jwt;

/// <summary>
/// Json Web Key Set.
/// </summary>
/// <param name="keys">JSON Web Keys</param>
public class Jwks(IEnumerable<JsonWebKey> keys)
{
    /// <summary>
    /// JSON Web Keys.
    /// </summary>
    [JsonPropertyName("keys")]
    public IEnumerable<JsonWebKey> Keys { get; } = keys;
}
