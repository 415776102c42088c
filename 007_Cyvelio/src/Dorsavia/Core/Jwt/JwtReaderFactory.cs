namespace Dorsavia.Core.Jwt;

public static class JwtReaderFactory
{
    /// <summary>
    /// Create IJwtReader instance that reads and validates JWT using signature validation keys from given URI.
    /// </summary>
    /// <param name="httpClientFactory">IHttpClientFactory instance to use.</param>
    /// <param name="httpClientName">Name for HttpClient name. Optional.</param>
    /// <param name="httpTimeout">Optional HTTP timeout for downloading JWKS. Defaults to 10000 ms.</param>
    /// <param name="jsonWebKeysetUri">URL of the Json Web Key set.</param>
    /// <param name="jwksStore">Optional response cache for the key set. Defaults to in-mamory cache.</param>
    /// <param name="audience">Optional audience used for validation. Defaults to not validate audience.</param>
    /// <param name="issuerProvider">Optional issuer provider used for validation. Defaults to not validate issuer.</param>
    /// <returns>An IJwtReader instance.</returns>
    public static IJwtReader CreateReader(IHttpClientFactory httpClientFactory, string? httpClientName, TimeSpan? httpTimeout, Uri jsonWebKeysetUri, IJwksStore jwksStore, string? audience, IIssuerProvider issuerProvider)
    {
        // If jwksStore is null, a new in-memory store is created per reader, so the cache is not
        // shared between readers. A new JwksApiFactory is created on each refresh.
        return new JwtReader(
            new DefaultJwksProvider(
                jwksStore ?? new DefaultJwksStore(),
                () => new JwksApiFactory(httpClientFactory, httpClientName, httpTimeout).GetApi(jsonWebKeysetUri)),
            issuerProvider,
            audience);
    }
}
