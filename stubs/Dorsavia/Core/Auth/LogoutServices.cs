// Stand-in for the Dorsavia licensing SDK's logout strategies RelyingPartyInitiatedLogoutService and
// DorsaviaEnterpriseUserLogoutService: both sign out at the identity provider's end-session endpoint
// through 007's LogoutWithCallbackUriService, with the standard post_logout_redirect_uri parameter.
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;

namespace Dorsavia.Core.Auth;

internal class RelyingPartyInitiatedLogoutService : LogoutWithCallbackUriService
{
    public RelyingPartyInitiatedLogoutService(IOidcConfig config, IBrowser browser, IAccessTokenRepository accessTokenRepository)
        : base(config, browser, accessTokenRepository)
    {
    }
}

internal class DorsaviaEnterpriseUserLogoutService : LogoutWithCallbackUriService
{
    public DorsaviaEnterpriseUserLogoutService(IOidcConfig config, IAccessTokenRepository accessTokenRepository, IBrowser browser)
        : base(config, browser, accessTokenRepository)
    {
    }
}
