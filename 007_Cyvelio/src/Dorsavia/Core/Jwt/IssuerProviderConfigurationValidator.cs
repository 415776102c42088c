/*
 * Rejects an OIDC configuration that has neither IdpIssuer nor IdpJwksUri by throwing
 * ArgumentException; having either one is enough.
 */
using Dorsavia.Core.Config;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Jwt;

internal class IssuerProviderConfigurationValidator : ConfigurationValidator<IOidcConfig>
{
    internal override void Validate(IOidcConfig configuration)
    {
        if (configuration.IdpIssuer == null && configuration.IdpJwksUri == null)
        {
            throw new ArgumentException("One of Issuer or IdpJwksUri required");
        }
    }
}
