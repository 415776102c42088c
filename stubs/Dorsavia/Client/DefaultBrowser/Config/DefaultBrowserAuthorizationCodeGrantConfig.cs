// Stand-in for the older Dorsavia client SDK's browser sign-in settings
// (Dorsavia.Client.DefaultBrowser.Config.DefaultBrowserAuthorizationCodeGrantConfig), written from
// DukeLicenseManager, which fills them from Properties.Settings.
using Dorsavia.Client.Config;

namespace Dorsavia.Client.DefaultBrowser.Config;

/// <summary>
/// The authorization-code grant through the user's default browser, redirected back to a localhost
/// listener on RedirectUri's port.
/// </summary>
public class DefaultBrowserAuthorizationCodeGrantConfig : OAuthConfig
{
    public string AuthzUri { get; init; }
    public string RedirectUri { get; init; }
    public bool ShowRememberMe { get; init; }
    public bool UsePkce { get; init; }
}
