using System.Net;
using System.Net.Http.Headers;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth;

/// <summary>
/// Message handler for adding <see href="https://www.rfc-editor.org/rfc/rfc6750.html">RFC 6750 Bearer authentication</see>
/// to <see cref="HttpRequestMessage"/>. The derived type must fetch the access token value from appropriate source.
/// </summary>
public abstract class AuthorizedHttpMessageHandler : DelegatingHandler
{
    private readonly string                     _authorizationScheme;

    protected AuthorizedHttpMessageHandler(string authorizationScheme)
    {
        _authorizationScheme = ThrowHelper.ThrowIfNull(authorizationScheme);
    }

    /// <summary>
    /// Sets the Authorization header on every request, replacing any header already present, before
    /// passing it on.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        _ = ThrowHelper.ThrowIfNull(request);

        // Fetched per request, so a provider can hand out a refreshed token each time.
        var token = await GetAuthorizationValueAsync().ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue(_authorizationScheme, token);

        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    protected internal abstract Task<string?> GetAuthorizationValueAsync();

}
