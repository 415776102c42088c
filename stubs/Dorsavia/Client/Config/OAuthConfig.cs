// Stand-in for the older Dorsavia client SDK's OAuth settings (Dorsavia.Client.Config.OAuthConfig),
// written from DukeLicenseManager and EntApiClient, which build and read them. Settings only: the
// sign-in service they name is not here.
using Microsoft.IdentityModel.Tokens;

namespace Dorsavia.Client.Config;

public class OAuthConfig
{
    public string TokenUri { get; init; }
    public string UserInfoUri { get; init; }
    public string ClientID { get; init; }
    public string ClientSecret { get; init; }
    public string Scope { get; init; }
    public bool AllowInsecureCerts { get; init; }
    public RsaSecurityKey SignerKey { get; set; }
}
