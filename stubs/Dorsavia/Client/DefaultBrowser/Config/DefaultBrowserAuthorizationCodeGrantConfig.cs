// Stand-in for the older Dorsavia client SDK's browser sign-in settings
// (Dorsavia.Client.DefaultBrowser.Config.DefaultBrowserAuthorizationCodeGrantConfig), written from
// DukeLicenseManager, which fills them from Properties.Settings. Settings only: the browser sign-in
// is refused (EntClient.Authorize).
using Dorsavia.Client.Config;

namespace Dorsavia.Client.DefaultBrowser.Config;

public class DefaultBrowserAuthorizationCodeGrantConfig : OAuthConfig
{
    public string AuthzUri { get; init; }
    public string RedirectUri { get; init; }
    public bool ShowRememberMe { get; init; }
    public bool UsePkce { get; init; }
}
