/*
 * Adapts the localhost callback listener to Duende's OidcClient browser interface: InvokeAsync
 * passes the authorization start URL to the base listener, which waits for the redirect. A
 * redirect with a query string counts as success, and its raw query is handed back for OidcClient
 * to parse. A redirect with no query is reported as an unknown error. GetDefaultResponse supplies
 * a default success page.
 */
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dorsavia.Core.Auth.Pkce;

internal class PkceLocalHostCallbackListener(
    int? port,
    IBrowser browser,
    string responseFile = null,
    float redirectTimeout = 30,
    ILoggerFactory loggerFactory = null)
    : LocalHostCallbackListener(port, browser, responseFile, redirectTimeout, loggerFactory),
        Duende.IdentityModel.OidcClient.Browser.IBrowser
{
    private readonly ILogger<PkceLocalHostCallbackListener> _logger
        = loggerFactory?.CreateLogger<PkceLocalHostCallbackListener>();

    public Task<BrowserResult> InvokeAsync(BrowserOptions options,
        CancellationToken cancellationToken = default)
        => base.InvokeAsync(new Uri(options.StartUrl),
            cancellationToken);

    private protected override byte[] GetDefaultResponse()
        => Encoding.UTF8.GetBytes("<html><body>Login success!"
            + "<br/>This window can be closed.</body></html>");

    private protected override BrowserResult IsRequestSuccess(HttpListenerRequest request)
    {
        string query = request.Url.Query;
        // Only the presence of a query is checked; a query carrying an error from the provider is
        // still returned as Success, and OidcClient is left to report it.
        if (string.IsNullOrWhiteSpace(query))
        {
            _logger?.LogInformation("Query string does not contain authorization code.");
            return new BrowserResult
            {
                ResultType = BrowserResultType.UnknownError,
                Error = "Missing query string",
                ErrorDescription = "Query string does not contain authorization code."
            };
        }
        _logger?.LogInformation("Login succeeded");
        return new BrowserResult
        {
            Response = query,
            ResultType = BrowserResultType.Success
        };
    }
}
