/*
 * Validates PKCE configuration: the shared OIDC checks, a required authorization URL, a relative
 * AuthRedirectPath and an absolute AuthRedirectUri when each is given, and finally a non-blank
 * effective redirect path.
 */
using System;
using Dorsavia.Core.Config;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Auth.Pkce;

internal class PkceClientConfigurationValidator()
    : ConfigurationValidator<IOidcConfig>("Invalid configuration for PKCE flow.")
{
    internal override void Validate(IOidcConfig configuration)
    {
        ValidateOidc(configuration, validIdpOAuthAuthorizationUrl: true);

        // IdpOAuthAuthorizationUrl is mandatory.
        NotNull(configuration.IdpOAuthAuthorizationUrl, nameof(configuration.IdpOAuthAuthorizationUrl));

        // One of AuthRedirectPath or AuthRedirectUri must be provided.
        if (configuration.AuthRedirectPath != null
            && !Uri.IsWellFormedUriString(configuration.AuthRedirectPath, UriKind.Relative))
        {
            throw new ArgumentException(FormatMessage("AuthRedirectPath must be a valid relative path"),
                nameof(configuration));
        }

        if (configuration.AuthRedirectUri != null
            && !configuration.AuthRedirectUri.IsAbsoluteUri)
        {
            throw new ArgumentException(FormatMessage("AuthRedirectUri must be a valid absolute URI"),
                nameof(configuration));
        }
        // Runs last, so malformed values get their specific message first; this check catches the
        // case where neither setting yields a usable path.
        NotNullOrWhitespace(configuration.EffectiveRedirectPath, "AuthRedirectPath or AuthRedirectUri");
    }
}
