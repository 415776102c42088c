// Stand-in for the Dorsavia licensing SDK's ApiFactory<T> (Dorsavia.Core.Refit), the base of 007's
// JwksApiFactory: it hands out a Refit client of T bound to one base URI.
using Refit;

namespace Dorsavia.Core.Refit;

public abstract class ApiFactory<T>
{
    private readonly IHttpClientFactory _httpClientFactory;

    protected ApiFactory(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    /// <summary>
    /// A null client name takes the factory's default client; a null timeout keeps the client's own.
    /// </summary>
    protected T GetApi(string? clientName, Uri baseUri, TimeSpan? timeout)
    {
        var client = _httpClientFactory.CreateClient(clientName ?? string.Empty);
        client.BaseAddress = baseUri;
        if (timeout is { } t)
        {
            client.Timeout = t;
        }
        return RestService.For<T>(client);
    }
}
