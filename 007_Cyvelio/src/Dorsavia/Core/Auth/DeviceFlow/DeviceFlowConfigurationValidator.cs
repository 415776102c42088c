/*
 * Validates device-flow configuration: the shared OIDC checks with the authorization-URL option
 * on, plus a required device code endpoint, with failures reported under a device-flow message.
 */
using Dorsavia.Core.Config;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.DeviceFlow;

internal class DeviceFlowConfigurationValidator()
    : ConfigurationValidator<IOidcConfig>("Invalid configuration for Device flow.")
{
    internal override void Validate(IOidcConfig configuration)
    {
        ValidateOidc(configuration, validIdpOAuthAuthorizationUrl: true);

        // IdpOAuthDeviceCodeUrl is mandatory.
        NotNull(configuration.IdpOAuthDeviceCodeUrl, nameof(configuration.IdpOAuthDeviceCodeUrl));
    }
}
