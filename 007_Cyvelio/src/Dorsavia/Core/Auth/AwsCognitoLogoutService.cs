/*
 * Reuses the callback-URI logout flow but sends the redirect address in a query parameter named
 * "logout_uri" instead of the base default.
 */
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;
using Microsoft.Extensions.Logging;

namespace Dorsavia.Core.Auth;

internal class AwsCognitoLogoutService : LogoutWithCallbackUriService
{
    public AwsCognitoLogoutService(IOidcConfig config, IBrowser browser, IAccessTokenRepository accessTokenRepository, ILoggerFactory? loggerFactory = null)
        : base(config, browser, accessTokenRepository, "logout_uri", loggerFactory)
    {
    }

}
