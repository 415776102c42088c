using System.Net.Http.Headers;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth;

/// <summary>
/// Message handler for adding <a href="https://www.rfc-editor.org/rfc/rfc6750.html">RFC 6750 Bearer authentication</a>
/// to <see cref="HttpRequestMessage"/>. The handler retrieves the access token from an instance of
/// <see cref="IIdTokenProvider"/>.
/// </summary>
public class IdTokenAuthorizationHttpMessageHandler : AuthorizedHttpMessageHandler
{
    /// <summary>
    /// A custom scheme word: the identity token is sent in place of a bearer access token.
    /// </summary>
    private const string                        AuthorizationScheme     = "IdToken";

    private readonly IIdTokenProvider           _tokenProvider;

    public IdTokenAuthorizationHttpMessageHandler(IIdTokenProvider idTokenProvider)
        : base(AuthorizationScheme)
    {
        _tokenProvider = ThrowHelper.ThrowIfNull(idTokenProvider);
    }

    /// <summary>
    /// Null from the provider ends up as a header with the scheme and no token value.
    /// </summary>
    protected internal override async Task<string?> GetAuthorizationValueAsync()
    {
        return await _tokenProvider.GetIdTokenAsync().ConfigureAwait(false);
    }
}
