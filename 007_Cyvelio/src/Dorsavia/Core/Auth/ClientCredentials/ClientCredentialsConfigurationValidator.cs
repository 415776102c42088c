/*
 * Validates client credentials configuration by running the shared OIDC checks, then also
 * requiring a non-blank client secret, which this grant sends.
 */
using Dorsavia.Core.Config;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.ClientCredentials;

internal class ClientCredentialsConfigurationValidator : ConfigurationValidator<IOidcConfig>
{
    internal override void Validate(IOidcConfig configuration)
    {
        ValidateOidc(configuration);

        // Client secret must be set.
        NotNullOrWhitespace(configuration.IdpOAuthClientSecret, nameof(configuration.IdpOAuthClientSecret));
    }
}
