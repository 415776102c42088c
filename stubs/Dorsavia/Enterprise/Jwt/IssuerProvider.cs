// Stand-in for the Dorsavia licensing SDK's IssuerProvider (Dorsavia.Enterprise.Jwt): the issuers a
// signed licence reply may come from.
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Jwt;

/// <summary>
/// Licence replies are issued by the licensing API itself: its origin, with or without its path.
/// </summary>
public class IssuerProvider : IIssuerProvider
{
    private readonly Uri _licensingApiUrl;

    public IssuerProvider(Uri licensingApiUrl, IAccessTokenRepository accessTokenRepository)
    {
        _licensingApiUrl = ThrowHelper.ThrowIfNull(licensingApiUrl);
        ThrowHelper.ThrowIfNull(accessTokenRepository);
    }

    public IEnumerable<string> ValidIssuers()
    {
        var origin = $"{_licensingApiUrl.Scheme}://{_licensingApiUrl.Authority}";
        var full = _licensingApiUrl.AbsoluteUri.TrimEnd('/');
        return full == origin ? [origin] : [origin, full];
    }
}
