/*
 * Supplies the single accepted issuer: the configured IdpIssuer, or else the scheme and authority
 * of IdpJwksUri.
 */
using Dorsavia.Core.Config;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Jwt;

internal class IdpIssuerProvider : IIssuerProvider
{
    private readonly IOidcConfig _config;

    internal IdpIssuerProvider(IOidcConfig oidcConfig)
    {
        ThrowHelper.ThrowIfNull(oidcConfig);
        new IssuerProviderConfigurationValidator().Validate(oidcConfig);
        _config = oidcConfig;
    }

    public IEnumerable<string> ValidIssuers()
    {
        if (_config.IdpIssuer != null)
        {
            return [_config.IdpIssuer];
        }

        // The constructor's validation ensures IdpJwksUri is set whenever IdpIssuer is null; the
        // URI's path and query are dropped.
        return [$"{_config.IdpJwksUri!.Scheme}://{_config.IdpJwksUri.Authority}"];
    }
}
