/*
 * Refusal tests for licensing: the JWT licence verifier, the file-based licence manager, and seat
 * checkout against a local refusing licence server. LicenceToken builds tokens with the expected
 * issuer and audience. Each token is either signed with RS256 by a given RSA key or left unsigned
 * with alg none, so each test varies only the key or the signature. The server test reads the
 * server address from config.json beside the licensing assembly. It then checks both the thrown
 * refusal and the single request the server saw.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyvelio.Licensing;
using Cyvelio.Licensing.CyvelioJwt;
using Dorsavia.Core.Exceptions;
using Dorsavia.Core.HardwareIdentification;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.Net.Http;
using Dorsavia.Core.System;
using Dorsavia.Enterprise.Api.LicenseConsumption;
using Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;
using LicenseServer;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Cyvelio.Tests;

// Licensing (sign-in and seats, the offline licence file): only refusals are tested. No key the
// product accepts exists; the licence server is the refusing stand-in that config.json points at.
public class LicensingTests
{
    /// <summary>
    /// A fixed machine id, so the verifier sees the same hardware on every run.
    /// </summary>
    private static readonly DelegateMachineIdProvider ThisMachine = new(() => "win:0123456789ABCDEF");

    private static string LicenceToken(RSA? signer, Dictionary<string, object>? overrides = null)
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new Dictionary<string, object>
        {
            ["iss"] = CyvelioJwtVerifier.ExpectedIssuer,
            ["aud"] = CyvelioJwtVerifier.ExpectedAudience,
            ["sub"] = "client-1",
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddDays(30).ToUnixTimeSeconds(),
        };
        if (signer != null)
        {
            return new JsonWebTokenHandler().CreateToken(JsonSerializer.Serialize(claims),
                new SigningCredentials(new RsaSecurityKey(signer), SecurityAlgorithms.RsaSha256));
        }
        // Without a signer, the token is header.payload. with an empty signature part, and its
        // header names alg none.
        static string Part(string json) => Base64UrlEncoder.Encode(Encoding.UTF8.GetBytes(json));
        return $"{Part("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Part(JsonSerializer.Serialize(claims))}.";
    }

    [Fact]
    public async Task JwtVerifierRefusesMalformedUnsignedAndForeignSignedTokens()
    {
        using var trusted = RSA.Create(2048);
        using var foreign = RSA.Create(2048);
        var verifier = new CyvelioJwtVerifier(trusted.ExportSubjectPublicKeyInfoPem(), ThisMachine);

        var malformed = await verifier.VerifyAsync("not-a-licence");
        Assert.False(malformed.IsValid);
        // A string that does not parse as a JWT yields no claims at all, and the reason carries
        // the token handler's error code.
        Assert.Null(malformed.Claims);
        Assert.Contains("IDX14100", malformed.FailureReason);

        var unsigned = await verifier.VerifyAsync(LicenceToken(signer: null));
        Assert.False(unsigned.IsValid);
        Assert.Equal("Invalid signature — token may have been tampered with", unsigned.FailureReason);
        // An unsigned token is refused for its signature, yet its claims are still read and
        // returned.
        Assert.Equal("client-1", unsigned.Claims.Sub);

        // This token is signed correctly, but with a key other than the trusted one.
        var foreignSigned = await verifier.VerifyAsync(LicenceToken(foreign));
        Assert.False(foreignSigned.IsValid);
        Assert.Equal("Invalid signature — token may have been tampered with", foreignSigned.FailureReason);
    }

    [Fact]
    public async Task JwtVerifierWithoutPublicKeyRefuses()
    {
        using var someone = RSA.Create(2048);
        // With an empty public key, the verifier refuses even a properly signed token.
        var result = await new CyvelioJwtVerifier(string.Empty, ThisMachine).VerifyAsync(LicenceToken(someone));

        Assert.False(result.IsValid);
        Assert.StartsWith("Public key could not be loaded", result.FailureReason);
    }

    [Fact]
    public async Task JwtLicenceManagerWithoutEmbeddedKeyNeverLicenses()
    {
        using var someone = RSA.Create(2048);
        var path = Path.Combine(Path.GetTempPath(), $"licence-{Guid.NewGuid():N}.jwt");
        // A signed licence file ending in a newline, signed by a key the manager has no way to
        // know.
        File.WriteAllText(path, LicenceToken(someone) + "\n");
        try
        {
            using var manager = new CyvelioJwtLicenseManager(new ListLogger(), path);
            var states = new List<bool>();
            manager.LicenseStateChanged += (_, granted) => states.Add(granted);

            // VerifyAsync throws rather than returning a refusal. The message names the resource
            // it looked for, no event reports a grant, and no expiry is set.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(manager.VerifyAsync);

            Assert.Contains("PelriZa.Licensing.CyvelioJwt.cyvelio-public.pem", error.Message);
            Assert.DoesNotContain(true, states);
            Assert.Null(manager.LicenseExpiry);
        }
        finally
        {
            File.Delete(path);
        }
    }
}

// The test starts the stand-in on the address config.json names, so it runs one at a time with the others that do.
[Collection("Licence server")]
public class LicenceServerTests
{
    private static Uri ConfiguredServer()
    {
        var config = Path.Combine(Path.GetDirectoryName(typeof(DukeEntLicenseManager).Assembly.Location)!, "config.json");
        using var json = JsonDocument.Parse(File.ReadAllText(config));
        var licensing = new Uri(json.RootElement.GetProperty("LicensingApiUrl").GetString()!);
        Assert.True(IPAddress.IsLoopback(IPAddress.Parse(licensing.Host)), "config.json must point at this machine");
        // Only the scheme and authority are kept, giving the server root without the path of
        // LicensingApiUrl.
        return new Uri($"{licensing.Scheme}://{licensing.Authority}/");
    }

    [Fact]
    public async Task SeatCheckoutIsRefusedByLicenceServer()
    {
        var baseUri = ConfiguredServer();
        using var server = new RefusingLicenseServer(baseUri);
        var http = new RotatingHttpClientFactory(() => new HttpClientHandler(), _ => { });
        var licensingApi = new Uri(baseUri, "licensing/");
        // The leading slash makes the JWKS address resolve from the host root, so licensing/ is
        // dropped: it becomes /user/.well-known/jwks.json on the same host and port.
        var reader = JwtReaderFactory.CreateReader(http, null, null, new Uri(licensingApi, "/user/.well-known/jwks.json"), null, null, null);
        using var tokens = new DefaultLicenseTokenStore();
        var client = new LicenseConsumptionClient(
            new LicenseConsumptionApiClient(licensingApi, http, string.Empty),
            new LicenseTokenRepository(tokens, new JwtResponseProcessor(reader), new Clock()),
            HardwareIdGeneratorFactory.Create(null));

        var refusal = await Assert.ThrowsAsync<ForbiddenException>(() => client.CheckoutLicensesAsync(
            [new LicenseConsumptionArguments { LicensedItemName = "GroundModelStandard" }],
            new LicenseConsumptionOptions()));

        Assert.Equal(HttpStatusCode.Forbidden, refusal.StatusCode);
        Assert.Equal("access_denied", refusal.Error);
        // The server saw exactly one request: an authz call naming the item, with a hardware id of
        // 43 base64url characters, the unpadded length for 32 bytes.
        var request = Assert.Single(server.Requests);
        Assert.Matches(@"^/licensing/authz/\.jwt\?GroundModelStandard&hw=[A-Za-z0-9_-]{43}$", request);
        // A refused checkout leaves the token store empty.
        Assert.Empty(tokens.All);
    }
}

/// <summary>
/// Keeps every log call in memory with its formatted message for tests to inspect. Every level is
/// enabled, and scopes are not tracked.
/// </summary>
internal sealed class ListLogger : ILogger
{
    public List<(LogLevel Level, string Message, Exception? Exception)> Entries { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Entries.Add((logLevel, formatter(state, exception), exception));
}
