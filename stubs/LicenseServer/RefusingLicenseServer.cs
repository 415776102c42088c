// Stand-in for the sign-in (OIDC identity provider) and licence server that the add-in's licence
// manager calls; the add-in's config.json points at it on this machine. It is not rebuilt: it
// refuses every request (401 for sign-in paths, 403 for the licensing API), so no sign-in, key set
// or licence seat is ever handed out.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    private const string LicensingPathPrefix = "/licensing";

    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly Task _loop;

    /// <summary>
    /// Listens on the scheme, host and port of baseUri (e.g. http://127.0.0.1:48123/).
    /// </summary>
    public RefusingLicenseServer(Uri baseUri)
    {
        _listener.Prefixes.Add($"{baseUri.Scheme}://{baseUri.Host}:{baseUri.Port}/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Path and query of every request refused so far, in arrival order.
    /// </summary>
    public IReadOnlyCollection<string> Requests => _requests.ToArray();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            Refuse(context);
        }
    }

    private void Refuse(HttpListenerContext context)
    {
        var path = context.Request.Url?.PathAndQuery ?? "/";
        _requests.Enqueue(path);
        var licensing = path.StartsWith(LicensingPathPrefix, StringComparison.OrdinalIgnoreCase);
        var body = licensing
            ? "{\"code\":403,\"error\":\"access_denied\",\"description\":\"The licence server stand-in grants no licence.\"}"
            : "{\"error\":\"access_denied\",\"error_description\":\"The sign-in stand-in signs nobody in.\"}";
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = licensing ? (int)HttpStatusCode.Forbidden : (int)HttpStatusCode.Unauthorized;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }
}
