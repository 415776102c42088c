using System.Net.Http.Headers;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth;

/// <summary>
/// Message handler for adding <a href="https://www.rfc-editor.org/rfc/rfc6750.html">RFC 6750 Bearer authentication</a>
/// to <see cref="HttpRequestMessage"/>. The handler retrieves the access token from an instance of
/// <see cref="IAccessTokenProvider"/>.
/// </summary>
public class AccessTokenAuthorizationHttpMessageHandler : AuthorizedHttpMessageHandler
{
    /// <summary>
    /// Sent as the scheme word in the Authorization header, before the token.
    /// </summary>
    private const string                        AuthorizationScheme = "Bearer";

    private readonly IAccessTokenProvider       _tokenProvider;

    public AccessTokenAuthorizationHttpMessageHandler(IAccessTokenProvider accessTokenProvider)
        : base(AuthorizationScheme)
    {
        _tokenProvider = ThrowHelper.ThrowIfNull(accessTokenProvider);
    }

    /// <summary>
    /// Whatever the provider returns, including null, is placed in the header as is.
    /// </summary>
    protected internal override async Task<string?> GetAuthorizationValueAsync()
    {
        return await _tokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
    }
}
