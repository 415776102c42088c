// Stand-in for the Dorsavia licensing SDK's configuration validators (ConfigurationValidator<T> and
// RelyingPartyInitiatedLogoutConfigurationValidator), written from the validators in
// 007_Cyvelio/src/Dorsavia that derive from it and the services that run them.
using Dorsavia.Core.Config;

namespace Dorsavia.Core.Validation;

/// <summary>
/// Base of the flow-specific checks; every failure is an ArgumentException whose message starts
/// with the validator's own message.
/// </summary>
internal abstract class ConfigurationValidator<T>
{
    private readonly string _message;

    protected ConfigurationValidator() : this("Invalid configuration.")
    {
    }

    protected ConfigurationValidator(string message)
    {
        _message = message;
    }

    internal abstract void Validate(T configuration);

    protected string FormatMessage(string detail) => $"{_message} {detail}";

    protected void NotNull(object? value, string name)
    {
        if (value == null)
        {
            throw new ArgumentException(FormatMessage($"{name} must be set."), name);
        }
    }

    protected void NotNullOrWhitespace(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(FormatMessage($"{name} must be set."), name);
        }
    }

    /// <summary>
    /// The checks every OIDC flow shares: a client id and an absolute token URL. With
    /// validIdpOAuthAuthorizationUrl, an authorization URL that is set must be absolute; whether it
    /// is required is left to the flow.
    /// </summary>
    protected void ValidateOidc(IOidcConfig configuration, bool validIdpOAuthAuthorizationUrl = false)
    {
        NotNull(configuration, nameof(configuration));
        NotNullOrWhitespace(configuration.IdpOAuthClientId, nameof(configuration.IdpOAuthClientId));
        NotNull(configuration.IdpOAuthTokenUrl, nameof(configuration.IdpOAuthTokenUrl));
        if (!configuration.IdpOAuthTokenUrl.IsAbsoluteUri)
        {
            throw new ArgumentException(FormatMessage("IdpOAuthTokenUrl must be an absolute URI"), nameof(configuration));
        }
        if (validIdpOAuthAuthorizationUrl
            && configuration.IdpOAuthAuthorizationUrl != null
            && !configuration.IdpOAuthAuthorizationUrl.IsAbsoluteUri)
        {
            throw new ArgumentException(FormatMessage("IdpOAuthAuthorizationUrl must be an absolute URI"), nameof(configuration));
        }
    }
}

/// <summary>
/// Logout through the end-session endpoint needs that endpoint and the client id it is called for.
/// </summary>
internal class RelyingPartyInitiatedLogoutConfigurationValidator()
    : ConfigurationValidator<IOidcConfig>("Invalid configuration for logout.")
{
    internal override void Validate(IOidcConfig configuration)
    {
        NotNull(configuration, nameof(configuration));
        NotNullOrWhitespace(configuration.IdpOAuthClientId, nameof(configuration.IdpOAuthClientId));
        NotNull(configuration.IdpEndSessionEndpoint, nameof(configuration.IdpEndSessionEndpoint));
    }
}
