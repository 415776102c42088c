// Stand-in for the Dorsavia licensing SDK's configuration (DorsaviaConfig and the IConfig,
// IOidcConfig and ILicensingApiConfig views of it), written from the members the SDK files in
// 007_Cyvelio/src/Dorsavia read. The values come from config.json through DorsaviaConfigurationBuilder.
namespace Dorsavia.Core.Config;

public interface IConfig
{
    /// <summary>
    /// Folder under which tokens are stored; blank means the user's local application data.
    /// </summary>
    string? TokenPath { get; }
}

public interface ILicensingApiConfig
{
    Uri LicensingApiUrl { get; }
}

public interface IOidcConfig
{
    string IdpOAuthClientId { get; }
    string? IdpOAuthClientSecret { get; }
    string? IdpOAuthScope { get; }
    string? IdpIssuer { get; }
    Uri IdpOAuthTokenUrl { get; }
    Uri? IdpOAuthAuthorizationUrl { get; }
    Uri? IdpOAuthDeviceCodeUrl { get; }
    Uri? IdpJwksUri { get; }
    Uri? IdpUserinfoUrl { get; }
    Uri? IdpEndSessionEndpoint { get; }

    string? AuthRedirectPath { get; }
    Uri? AuthRedirectUri { get; }
    string? EffectiveRedirectPath { get; }
    int? EffectiveRedirectPort { get; }
    float AuthRedirectTimeoutSeconds { get; }
    string? AuthSuccessMessage { get; }

    bool IsLogoutRedirectConfigured { get; }
    string? EffectiveLogoutRedirectPath { get; }
    int? EffectiveLogoutRedirectPort { get; }
    float LogoutRedirectTimeoutSeconds { get; }
    string? LogoutSuccessMessage { get; }
    Uri GetEffectiveLogoutRedirectUri(int port);
}

/// <summary>
/// Settings bound from the configuration sources by property name. A redirect is given either as a
/// path (the listener picks a free localhost port) or as a full localhost URI (its port is used).
/// </summary>
public class DorsaviaConfig : IConfig, IOidcConfig, ILicensingApiConfig
{
    public const string DefaultOidcHttpClientName = "Dorsavia.Oidc";
    public const string DefaultLicenseCheckoutHttpClientName = "Dorsavia.LicenseCheckout";

    private string? _oidcHttpClientName;
    private string? _licenseCheckoutHttpClientName;

    public string? TokenPath { get; set; }
    public Uri LicensingApiUrl { get; set; } = null!;
    public double? HttpTimeoutSeconds { get; set; }

    public string OidcHttpClientName
    {
        get => _oidcHttpClientName ?? DefaultOidcHttpClientName;
        set => _oidcHttpClientName = value;
    }

    public string LicenseCheckoutHttpClientName
    {
        get => _licenseCheckoutHttpClientName ?? DefaultLicenseCheckoutHttpClientName;
        set => _licenseCheckoutHttpClientName = value;
    }

    public TimeSpan? HttpTimeoutSecondsTimeSpan
        => HttpTimeoutSeconds is double seconds ? TimeSpan.FromSeconds(seconds) : null;

    public string IdpOAuthClientId { get; set; } = null!;
    public string? IdpOAuthClientSecret { get; set; }
    public string? IdpOAuthScope { get; set; }
    public string? IdpIssuer { get; set; }
    public Uri IdpOAuthTokenUrl { get; set; } = null!;
    public Uri? IdpOAuthAuthorizationUrl { get; set; }
    public Uri? IdpOAuthDeviceCodeUrl { get; set; }
    public Uri? IdpJwksUri { get; set; }
    public Uri? IdpUserinfoUrl { get; set; }
    public Uri? IdpEndSessionEndpoint { get; set; }

    public string? AuthRedirectPath { get; set; }
    public Uri? AuthRedirectUri { get; set; }
    public float AuthRedirectTimeoutSeconds { get; set; } = 30;
    public string? AuthSuccessMessage { get; set; }

    public string? LogoutRedirectPath { get; set; }
    public Uri? LogoutRedirectUri { get; set; }
    public float LogoutRedirectTimeoutSeconds { get; set; } = 30;
    public string? LogoutSuccessMessage { get; set; }

    public string? EffectiveRedirectPath => AuthRedirectUri?.AbsolutePath ?? AuthRedirectPath;
    public int? EffectiveRedirectPort => AuthRedirectUri?.Port;

    public bool IsLogoutRedirectConfigured
        => LogoutRedirectUri != null || !string.IsNullOrWhiteSpace(LogoutRedirectPath);
    public string? EffectiveLogoutRedirectPath => LogoutRedirectUri?.AbsolutePath ?? LogoutRedirectPath;
    public int? EffectiveLogoutRedirectPort => LogoutRedirectUri?.Port;

    public Uri GetEffectiveLogoutRedirectUri(int port)
        => new($"http://localhost:{port}{EffectiveLogoutRedirectPath}");

    /// <summary>
    /// Applies the user agent and the configured timeout to a client before its first request.
    /// </summary>
    public void Configure(HttpClient client, string userAgent)
    {
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        if (HttpTimeoutSecondsTimeSpan is { } timeout)
        {
            client.Timeout = timeout;
        }
    }
}
