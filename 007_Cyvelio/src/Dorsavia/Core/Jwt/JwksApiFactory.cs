using Dorsavia.Core.Refit;

namespace Dorsavia.Core.Jwt;

/// <summary>
/// Creates instances of IJwksApi.
/// </summary>
internal class JwksApiFactory : ApiFactory<IJwksApi>
{
    /// <summary>
    /// Null values are passed through to the base factory, which decides the defaults.
    /// </summary>
    private readonly TimeSpan? _httpTimeout;
    private readonly string? _clientName;

    /// <summary>
    /// Creates a JwksApiFactory instance.
    /// </summary>
    /// <param name="httpClientFactory">IHttpClientFactory instance to use.</param>
    /// <param name="clientName">Optional name of the HTTP client.</param>
    /// <param name="timeout">Optional HTTP timeout.</param>
    internal JwksApiFactory(IHttpClientFactory httpClientFactory, string? clientName, TimeSpan? timeout)
        : base(httpClientFactory)
    {
        _clientName = clientName;
        _httpTimeout = timeout;
    }

    /// <summary>
    /// Create a new IJwksApi instance.
    /// </summary>
    /// <param name="jwksUri">The JWKS API URI to use.</param>
    /// <returns>An IJwksApi instance.</returns>
    internal IJwksApi GetApi(Uri jwksUri) => base.GetApi(_clientName!, jwksUri, _httpTimeout);
}
