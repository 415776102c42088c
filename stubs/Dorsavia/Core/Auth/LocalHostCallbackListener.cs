// Stand-in for the Dorsavia licensing SDK's LocalHostCallbackListener: opens a page in the browser and
// waits on a localhost port for the redirect back, as the PKCE sign-in and the logout listeners in
// 007_Cyvelio/src/Dorsavia/Core/Auth expect.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Logging;

namespace Dorsavia.Core.Auth;

public abstract class LocalHostCallbackListener : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly IBrowser _browser;
    private readonly string? _responseFile;
    private readonly TimeSpan _redirectTimeout;
    private readonly ILogger? _logger;

    /// <summary>
    /// Starts listening at once, so the port is known before the page is opened; a null port takes
    /// a free one.
    /// </summary>
    protected LocalHostCallbackListener(int? port, IBrowser browser, string? responseFile = null, float redirectTimeout = 30, ILoggerFactory? loggerFactory = null)
    {
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _responseFile = responseFile;
        _redirectTimeout = TimeSpan.FromSeconds(redirectTimeout);
        _logger = loggerFactory?.CreateLogger<LocalHostCallbackListener>();
        Port = port ?? FreeLoopbackPort();
        _listener.Prefixes.Add($"http://localhost:{Port}/");
        _listener.Start();
    }

    public int Port { get; }

    /// <summary>
    /// Opens the page and waits for one request. Timeout and cancellation are results, not errors.
    /// </summary>
    public async Task<BrowserResult> InvokeAsync(Uri startUrl, CancellationToken cancellationToken = default)
    {
        var contextTask = _listener.GetContextAsync();
        _browser.OpenUrl(startUrl);

        var finished = await Task.WhenAny(contextTask, Task.Delay(_redirectTimeout, cancellationToken)).ConfigureAwait(false);
        if (finished != contextTask)
        {
            var cancelled = cancellationToken.IsCancellationRequested;
            _logger?.LogInformation("No redirect received on port {Port} ({Reason})", Port, cancelled ? "cancelled" : "timeout");
            return new BrowserResult
            {
                ResultType = cancelled ? BrowserResultType.UserCancel : BrowserResultType.Timeout,
                Error = cancelled ? "cancelled" : "timeout",
            };
        }

        var context = await contextTask.ConfigureAwait(false);
        var result = IsRequestSuccess(context.Request);
        var body = ResponseBody();
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        context.Response.Close();
        return result;
    }

    private protected abstract byte[] GetDefaultResponse();

    private protected abstract BrowserResult IsRequestSuccess(HttpListenerRequest request);

    /// <summary>
    /// A page file that exists is served as it is; any other text given is served as the message.
    /// </summary>
    private byte[] ResponseBody()
    {
        if (string.IsNullOrWhiteSpace(_responseFile))
        {
            return GetDefaultResponse();
        }
        return File.Exists(_responseFile) ? File.ReadAllBytes(_responseFile) : Encoding.UTF8.GetBytes(_responseFile);
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        GC.SuppressFinalize(this);
    }
}
