using Dorsavia.Core.System;

namespace Dorsavia.Core.Net.Http;

/// <summary>
/// Creates <see cref="HttpClient"/> instances N minutes of first-use or if previous connection lease has expired.
/// Thread-safe.
/// </summary>
public class RotatingHttpClientFactory : IHttpClientFactory
{
    private readonly Func<HttpMessageHandler> _httpMessageHandlerFactory;
    private readonly Action<HttpClient> _configureClientAction;
    private readonly IClock _clock;

    private DateTimeOffset? _createdAt;
    private readonly object _clientLock;
    private readonly TimeSpan _connectionLeaseDuration;
    private static readonly TimeSpan DefaultConnectionLeaseDuration = TimeSpan.FromMinutes(2);

    private HttpMessageHandler? _httpMessageHandler;

    public RotatingHttpClientFactory(Func<HttpMessageHandler> httpMessageHandlerFactory, Action<HttpClient> configureClientAction, TimeSpan? connectionLeaseDuration = null, IClock clock = null)
    {
        _httpMessageHandlerFactory = httpMessageHandlerFactory;
        _configureClientAction = configureClientAction;
        _clock = clock ?? new Clock();
        _clientLock = new object();
        _connectionLeaseDuration = connectionLeaseDuration ?? DefaultConnectionLeaseDuration;
    }

    /// <summary>
    /// Every call returns a new HttpClient, but all clients created within one lease share the same
    /// handler. When the lease expires, a fresh handler is built so that new connections get made.
    /// </summary>
    public HttpClient CreateClient(string name)
    {
        if (ConnectionLeaseExpired())
        {
            // Double-checked lock. Only one thread replaces the handler per expiry, and callers
            // that arrive during a valid lease never take the lock.
            lock (_clientLock)
            {
                if (ConnectionLeaseExpired())
                {
                    // The previous handler is not disposed here. Clients already handed out keep
                    // using it.
                    _httpMessageHandler = _httpMessageHandlerFactory();
                    _createdAt = _clock.UtcNow();
                }
            }
        }

        return CreateClient();
    }

    private HttpClient CreateClient()
    {
        // disposeHandler is false, so disposing a client leaves the shared handler open for the
        // other clients.
        var client = new HttpClient(_httpMessageHandler!, false);
        _configureClientAction(client);
        return client;
    }

    private bool ConnectionLeaseExpired()
    {
        var now = _clock.UtcNow();
        var createdAt = _createdAt;
        // The null checks must run first. _createdAt is set just after the handler, so it may have
        // no value yet while another thread is still creating the first handler.
        return _httpMessageHandler == null || createdAt == null || now - createdAt.Value > _connectionLeaseDuration;
    }
}
