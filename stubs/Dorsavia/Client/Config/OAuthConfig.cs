// Stand-in for the older Dorsavia client SDK's OAuth settings (Dorsavia.Client.Config.OAuthConfig),
// written from DukeLicenseManager and EntApiClient, which build and read them.
using Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Client.Config;

/// <summary>
/// The identity provider's token endpoint and client, and the key that signs its tokens and the
/// licence server's decisions.
/// </summary>
public class OAuthConfig
{
    public string TokenUri { get; init; }
    public string UserInfoUri { get; init; }
    public string ClientID { get; init; }
    public string ClientSecret { get; init; }
    public string Scope { get; init; }

    /// <summary>
    /// Accept any server certificate on the client's connections.
    /// </summary>
    public bool AllowInsecureCerts { get; init; }

    /// <summary>
    /// Tokens and decisions not signed by this key are refused; with no key, every one is refused.
    /// </summary>
    public RsaSecurityKey SignerKey { get; set; }
}
