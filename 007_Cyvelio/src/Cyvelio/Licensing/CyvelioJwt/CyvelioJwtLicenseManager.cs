/*
 * Checks a signed license token stored in a file and reports the outcome through
 * LicenseStateChanged. VerifyAsync reads and trims the file, loads the embedded PEM public key and
 * passes both to CyvelioJwtVerifier, which uses the machine fingerprint as the machine-id source.
 * On success the client name, subject and expiry from the claims are cached. A timer is then
 * started that raises the event again with false once the expiry passes. Each failure path raises
 * the event with false and returns.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace Cyvelio.Licensing.CyvelioJwt;

// Reads a Cyvelio-signed license JWT from a file, verifies its signature
// against the embedded public key, and fires LicenseStateChanged with
// the outcome.
public sealed class CyvelioJwtLicenseManager : IDisposable
{
    /// <summary>
    /// The public key is read from the assembly manifest under this exact resource name, and the
    /// lookup is case-sensitive.
    /// </summary>
    private const string ResourceName = "PelriZa.Licensing.CyvelioJwt.cyvelio-public.pem";

    private readonly ILogger _logger;
    private readonly string _tokenPath;
    /// <summary>
    /// Null until a token verifies with an exp claim, and set back to null when expiry is detected
    /// or the manager is disposed.
    /// </summary>
    private System.Threading.Timer? _expiryTimer;

    public event EventHandler<bool>? LicenseStateChanged;

    private DateTimeOffset? _expiry;
    public DateTimeOffset? LicenseExpiry => _expiry;
    private string? _clientName;
    /// <summary>
    /// Falls back to the subject claim when the token has no client_name, so it is null only when
    /// both claims are missing.
    /// </summary>
    public string? ClientName => _clientName ?? _sub;

    private string? _sub;

    public CyvelioJwtLicenseManager(ILogger logger, string? tokenPath)
    {
        _logger = logger;
        // A null path is stored as empty so VerifyAsync can treat "not configured" with a single
        // IsNullOrEmpty check.
        _tokenPath = tokenPath ?? string.Empty;
    }

    // Reads the token file and verifies it. LicenseStateChanged fires
    // with `true` on success, `false` on any failure (missing file,
    // unreadable, signature mismatch, machine mismatch, expired).
    public async Task VerifyAsync()
    {
        if (string.IsNullOrEmpty(_tokenPath))
        {
            _logger.LogWarning("License (JWT): no token path configured");
            LicenseStateChanged?.Invoke(this, false);
            return;
        }

        _logger.LogInformation("License (JWT): verifying token file {Path}", _tokenPath);

        if (!File.Exists(_tokenPath))
        {
            _logger.LogWarning("License (JWT): token file not found: {Path}", _tokenPath);
            LicenseStateChanged?.Invoke(this, false);
            return;
        }

        string token;
        try
        {
            // Trimming drops a trailing newline or whitespace in the file, which would otherwise
            // become part of the token and break the signature check.
            token = (await File.ReadAllTextAsync(_tokenPath).ConfigureAwait(false)).Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("License (JWT): token file {Path} could not be read — {Message}", _tokenPath, ex.Message);
            LicenseStateChanged?.Invoke(this, false);
            return;
        }

        // LoadEmbeddedPublicKey throws InvalidOperationException when the resource is missing, and
        // nothing here catches it, so that case reaches the caller as an exception rather than as
        // a false event.
        var publicKeyPem = LoadEmbeddedPublicKey();
        var verifier = new CyvelioJwtVerifier(publicKeyPem, new DelegateMachineIdProvider(MachineFingerprint.GetMachineId));
        var verification = await verifier.VerifyAsync(token).ConfigureAwait(false);

        if (!verification.IsValid)
        {
            _logger.LogWarning(
                "License (JWT): token file {Path} rejected — {Reason}",
                _tokenPath, verification.FailureReason);
            LicenseStateChanged?.Invoke(this, false);
            return;
        }

        // Cache the verified claims for later reads.
        _clientName = verification.Claims?.ClientName;
        // Claims come from the verifier's payload decode and can be null if that decode failed, so
        // each cached value is read with a null-conditional.
        _sub = verification.Claims?.Sub;
        _expiry = verification.Claims?.Expiry;

        _logger.LogInformation(
            "License (JWT): valid token for {ClientName} ({Sub}), expires {Expiry:o}",
            ClientName, _sub, _expiry);
        // The timer starts before the true event is raised, and StartExpiryTimer disposes any
        // timer left from an earlier successful verification.
        StartExpiryTimer();
        LicenseStateChanged?.Invoke(this, true);
    }

    private static string LoadEmbeddedPublicKey()
    {
        // The public key is embedded under the assembly name rather than
        // the root namespace, so it is looked up under that name.
        using var stream = typeof(CyvelioJwtLicenseManager).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{ResourceName}' not found — build configuration broken");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A token without exp gets no timer, so it is never deactivated by this class.
    /// </summary>
    private void StartExpiryTimer()
    {
        if (_expiry == null) return;
        _expiryTimer?.Dispose();
        // The first check runs five minutes after start, then every five minutes, so deactivation
        // can lag the real expiry by up to five minutes.
        _expiryTimer = new System.Threading.Timer(_ => CheckExpiry(), null,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Runs on a thread-pool thread, so LicenseStateChanged may be raised off the caller's thread.
    /// </summary>
    private void CheckExpiry()
    {
        if (_expiry == null) return;
        if (DateTimeOffset.UtcNow < _expiry.Value) return;

        _logger.LogInformation("License (JWT): token expired at {Expiry:o}, deactivating extension", _expiry.Value);
        // The timer disposes itself so the false event is raised only once per verified token.
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        LicenseStateChanged?.Invoke(this, false);
    }

    public void Dispose()
    {
        _expiryTimer?.Dispose();
        _expiryTimer = null;
    }
}
