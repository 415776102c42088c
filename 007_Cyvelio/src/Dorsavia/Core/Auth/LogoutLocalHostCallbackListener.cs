using System.Net;
using System.Text;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Logging;

namespace Dorsavia.Core.Auth;

/// <summary>
/// A callback (redirect) listener that accepts any incoming requests, serves a constant logout response and
/// reports <see cref="BrowserResultType.Success"/>.
/// </summary>
internal class LogoutLocalHostCallbackListener : LocalHostCallbackListener
{
    /// <summary>
    /// Waits for the browser redirect after sign-out, up to the timeout in seconds.
    /// </summary>
    public LogoutLocalHostCallbackListener(int? port, IBrowser browser, string? responseFile = null, float redirectTimeout = 30F, ILoggerFactory? loggerFactory = null)
        : base(port, browser, responseFile, redirectTimeout, loggerFactory)
    {
    }

    private protected override byte[] GetDefaultResponse()
    {
        return Encoding.UTF8.GetBytes("<html><body>Logout successful!<br/>This window can be closed.</body></html>");
    }

    /// <summary>
    /// Any incoming request counts as success; its content is not checked.
    /// </summary>
    private protected override BrowserResult IsRequestSuccess(HttpListenerRequest request)
    {
        return new BrowserResult { ResultType = BrowserResultType.Success };
    }
}
