/*
 * Handles online license checkout through an OIDC sign-in. LoginAsync builds a consumption client
 * and login service from config.json beside the assembly, signs in and keeps the client, login and
 * token response. CheckoutLicensesAsync requires that client, requests every named item at once,
 * records the lease ids and the earliest lease end, and raises LicenseStateChanged.
 * ReleaseLicensesAsync hands the held leases back, and LogoutAsync releases, signs out and deletes
 * the stored token file. The token file is also deleted after a sign-in error that looks like a
 * corrupt stored token.
 */
using Microsoft.Extensions.Logging;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Config;
using Dorsavia.Enterprise.Api.LicenseConsumption;
using Dorsavia.Enterprise.Builder;

namespace Cyvelio.Licensing;

// Manages the dorsavia (Ent2) licensing lifecycle including OIDC authentication.
internal class DukeEntLicenseManager
{
    private readonly ILogger _logger;
    /// <summary>
    /// Null until LoginCoreAsync succeeds and cleared again by a successful LogoutAsync; checkout
    /// and release do nothing while it is null.
    /// </summary>
    private ILicenseConsumptionClient _client;
    private ILoginService _login;
    /// <summary>
    /// Replaced wholesale by each checkout and emptied before a release call, so it holds only the
    /// leases from the latest checkout.
    /// </summary>
    private List<Guid> _activeLeaseIds = [];

    /// <summary>
    /// Raised with true or false by checkout, and with false after every release attempt that gets
    /// past its guard.
    /// </summary>
    public event EventHandler<bool> LicenseStateChanged;

    public DukeEntLicenseManager(ILogger logger)
    {
        _logger = logger;
    }

    // Signs in through the configured login service.
    // Returns true if the user is authenticated, false otherwise.
    public async Task<bool> LoginAsync()
    {
        try
        {
            return await LoginCoreAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License: sign-in failed");
            // A stored token that cannot be read would fail every later sign-in the same way.
            if (IsTokenFileCorrupted(ex))
                DeleteStoredToken();
            // Every exception is turned into false, so callers never see sign-in exceptions.
            return false;
        }
    }

    /// <summary>
    /// The path is under the local application-data folder, in an application folder, then
    /// authn/access_token.json.
    /// </summary>
    private static string GetTokenFilePath()
    {
        const string appName = "PelriZa";
        const string tokenSubfolder = "authn";
        const string tokenFileName = "access_token.json";

        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName, tokenSubfolder);
        return System.IO.Path.Combine(folder, tokenFileName);
    }

    /// <summary>
    /// Looks at the exception and one level of InnerException only. A JSON, cryptographic or format
    /// error at either level counts as a corrupt token file.
    /// </summary>
    private static bool IsTokenFileCorrupted(Exception ex)
        => ex is System.Text.Json.JsonException
            || ex is System.Security.Cryptography.CryptographicException
            || ex is System.FormatException
            || ex.InnerException is System.Text.Json.JsonException
                or System.Security.Cryptography.CryptographicException
                or System.FormatException;

    private async Task<bool> LoginCoreAsync()
    {
        const string appName = "PelriZa";

        // Pre-create the token store directory so the library can find/write the token file
        var tokenPath = GetTokenFilePath();
        // Pre-creating the directory is harmless when it already exists, because CreateDirectory
        // does nothing in that case.
        var tokenFolder = System.IO.Path.GetDirectoryName(tokenPath);
        if (tokenFolder != null)
            System.IO.Directory.CreateDirectory(tokenFolder);

        var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
        // If the assembly has no name or version, the fallbacks are "PelriZa" and 1.0.
        var appNameFromAssembly = assemblyName.Name ?? appName;
        var appVersion = assemblyName.Version ?? new Version(1, 0);

        var assemblyDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
        // config.json is resolved next to the executing assembly, not the working directory.
        var configPath = System.IO.Path.Combine(assemblyDir, "config.json");

        var (client, login) = await new LicenseConsumptionClientPkceBuilder(
            configurationBuilder => configurationBuilder.AddJsonFile(configPath),
            authBuilder =>
            {
                authBuilder.UserAgentBuilder.WithApplication(appNameFromAssembly, appVersion);
                authBuilder.WithFileSystemTokenStore(appName, true);
                return authBuilder;
            })
            .WithFileBasedTokenStore(appName, true)
            .AddHardwareIdGenerator()
            .BuildAsync();

        // A null login service means sign-in cannot be attempted, and the client built alongside
        // it is discarded.
        if (login == null)
        {
            _logger.LogWarning("License: no login service available — verify auth settings in config.json");
            return false;
        }

        _logger.LogInformation("License: signing in");
        var response = await login.LoginAsync()!;
        if (response == null)
        {
            _logger.LogWarning("License: sign-in returned no token");
            return false;
        }

        // Fields are assigned only after a non-null token response, so a failed attempt leaves any
        // earlier session untouched.
        _client = client;
        _login = login;
        _tokenResponse = response;

        // The names from the user profile win; the ID token's claims are used only when the
        // profile value is null.
        var given = response.User?.GivenName ?? GetIdTokenClaim(response.IdToken, "given_name");
        var family = response.User?.FamilyName ?? GetIdTokenClaim(response.IdToken, "family_name");
        _logger.LogInformation("License: signed in as {GivenName} {FamilyName}", given, family);
        return true;
    }

    private TokenResponse? _tokenResponse;

    /// <summary>
    /// Re-derived on every read from the stored token response, and null after sign-out.
    /// </summary>
    public string? GivenName => _tokenResponse?.User?.GivenName
        ?? GetIdTokenClaim(_tokenResponse?.IdToken, "given_name");

    public string? FamilyName => _tokenResponse?.User?.FamilyName
        ?? GetIdTokenClaim(_tokenResponse?.IdToken, "family_name");

    // Earliest validity end time among the leases granted by CheckoutLicensesAsync.
    private DateTimeOffset? _licenseExpiry;

    public DateTimeOffset? LicenseExpiry => _licenseExpiry;

    // Reason for the most recent checkout denial (ErrorResponse.ErrorMessage).
    public string? LastCheckoutError { get; private set; }

    // Checks out all named licensed items in a single request.
    // Stores the resulting LeaseIds for later release.
    // Returns true if every requested licence was granted.
    public async Task<bool> CheckoutLicensesAsync(IEnumerable<string> licensedItems)
    {
        // Error and expiry are reset first, so a failed call never shows results from an earlier
        // checkout.
        LastCheckoutError = null;
        _licenseExpiry = null;
        if (_client == null)
        {
            _logger.LogWarning("License: cannot checkout — client not ready, call LoginAsync first");
            return false;
        }

        // The sequence is lazy and is enumerated only when the client sends the request.
        var args = licensedItems.Select(item => new LicenseConsumptionArguments { LicensedItemName = item });
        var options = new LicenseConsumptionOptions { Consume = true };

        try
        {
            var responses = await _client.CheckoutLicensesAsync(args, options);

            var leaseIds = new List<Guid>();
            bool allGranted = true;
            foreach (var response in responses)
            {
                // Responses that are neither ConsumeResponse nor ErrorResponse are ignored and do
                // not change allGranted, and an empty response list counts as everything granted.
                if (response is ConsumeResponse consumed)
                {
                    _logger.LogInformation("License: granted {Item}, expires {Expiry}",
                        consumed.LicensedItemName, consumed.LicenseValidityEndTime);
                    leaseIds.Add(consumed.LeaseId);
                    // Keeps the earliest end time seen. For example, leases ending in 30 days and
                    // then in 7 days leave the 7-day end. A lease with no end time leaves the
                    // value unchanged.
                    _licenseExpiry = consumed.LicenseValidityEndTime is { } end
                        && end < (_licenseExpiry ?? DateTimeOffset.MaxValue)
                            ? consumed.LicenseValidityEndTime
                            : _licenseExpiry;
                }
                else if (response is ErrorResponse error)
                {
                    _logger.LogWarning("License: denied {Item} — {ErrorMessage} (key: {ErrorKey}, code: {ErrorCode}, technical: {ErrorTechnical})",
                        error.FailedItem, error.ErrorMessage, error.ErrorKey, error.ErrorCode, error.ErrorTechnical);
                    // With several denials, the last one wins. A blank message falls back to the
                    // error key.
                    LastCheckoutError = string.IsNullOrWhiteSpace(error.ErrorMessage)
                        ? error.ErrorKey
                        : error.ErrorMessage;
                    allGranted = false;
                }
            }

            // Granted lease ids are stored even when another item was denied, so a partial
            // checkout can still be released.
            _activeLeaseIds = leaseIds;
            LicenseStateChanged?.Invoke(this, allGranted);
            return allGranted;
        }
        catch (Exception ex)
        {
            // Any exception from the request drops all lease ids and expiry and reports false.
            _activeLeaseIds = [];
            _licenseExpiry = null;
            _logger.LogError(ex, "License: checkout failed");
            LicenseStateChanged?.Invoke(this, false);
            return false;
        }
    }

    // Releases all currently held leases.
    public async Task ReleaseLicensesAsync()
    {
        // Returns without raising LicenseStateChanged when there is no client or nothing is held.
        if (_client == null || _activeLeaseIds.Count == 0)
            return;

        try
        {
            // The list is cleared before the remote call, so a failed release is not retried with
            // the same ids.
            var leaseIds = _activeLeaseIds;
            _activeLeaseIds = [];

            var responses = await _client.ReleaseLicencesAsync(leaseIds);

            foreach (var response in responses)
            {
                if (response is ErrorResponse error)
                    _logger.LogWarning("License: failed to release a lease — {ErrorMessage}", error.ErrorMessage);
            }

            _logger.LogInformation("License: released {Count} lease(s)", leaseIds.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License: release failed");
        }

        // Expiry is cleared and false is raised whether or not the release call succeeded.
        _licenseExpiry = null;
        LicenseStateChanged?.Invoke(this, false);
    }

    // Releases active leases and signs out, clearing stored tokens and returning to unauthenticated.
    public async Task LogoutAsync()
    {
        // Releasing first lets the lease release still use the signed-in client.
        await ReleaseLicensesAsync();

        if (_login != null)
        {
            try
            {
                await _login.LogoutAsync();
                // Session fields are cleared only when the remote sign-out succeeds; after a
                // failure the client stays usable.
                _login = null;
                _client = null;
                _tokenResponse = null;
                _logger.LogInformation("License: signed out");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "License: sign-out failed");
            }
        }

        // Sign-out can fail and leave the token store intact, so remove the file as well.
        DeleteStoredToken();
    }

    // True if a stored OIDC token file exists on disk.
    public bool HasStoredToken() => File.Exists(GetTokenFilePath());

    /// <summary>
    /// A missing file is a no-op, and a delete failure is only logged.
    /// </summary>
    private void DeleteStoredToken()
    {
        var tokenPath = GetTokenFilePath();
        if (!File.Exists(tokenPath))
            return;

        try
        {
            File.Delete(tokenPath);
            _logger.LogInformation("License: stored OIDC token deleted");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License: could not delete stored OIDC token file");
        }
    }

    // Decodes an ID token's payload (second dot-delimited segment) and returns the
    // named claim's string value, or null if the token is malformed or the claim is absent.
    private static string? GetIdTokenClaim(string? idToken, string claimName)
    {
        if (string.IsNullOrEmpty(idToken))
            return null;

        var segments = idToken.Split('.');
        // Only the second segment is read, so any token with at least two segments is accepted for
        // claim lookup.
        if (segments.Length < 2)
            return null;

        try
        {
            var payload = segments[1];
            payload = payload.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. For example, length 10 gives (4 - 2) % 4 = 2 "="
            // characters, while length 12 gives (4 - 0) % 4 = 0 and stays unchanged.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(payload);
            using var json = System.Text.Json.JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            // GetString throws when the claim is not a JSON string or null, and the catch below
            // turns that into null.
            return json.RootElement.TryGetProperty(claimName, out var value) ? value.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
