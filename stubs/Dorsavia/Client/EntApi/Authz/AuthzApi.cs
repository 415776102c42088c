// Stand-in for the older Dorsavia client SDK's licence server API (Dorsavia.Client.EntApi.Authz
// AuthzApi, ResponseType, ConsumptionMode), written from DukeLicenseManager (check, consume and
// release of licensed items) and EntApiClient (ComputerId).
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dorsavia.Client.Config;
using Dorsavia.Client.Util;

namespace Dorsavia.Client.EntApi.Authz;

/// <summary>
/// How the server answers: JWT, a signed decision token per item.
/// </summary>
public enum ResponseType
{
    JWT,
}

/// <summary>
/// How a consumed seat is held: Cache, kept for the machine until released or expired.
/// </summary>
public enum ConsumptionMode
{
    Cache,
}

public class AuthzApi
{
    private readonly Uri _baseAddress;
    private readonly OAuthConfig _config;
    private readonly Func<string> _accessToken;

    internal AuthzApi(Uri baseAddress, OAuthConfig config, Func<string> accessToken)
    {
        _baseAddress = baseAddress;
        _config = config;
        _accessToken = accessToken;
    }

    /// <summary>
    /// The machine the seats are held for; sent with each request.
    /// </summary>
    public string ComputerId { get; set; }

    /// <summary>
    /// Asks the licence server to check (dryRun) or consume each item; one decision per item, in the
    /// items' order. A refused request, and a decision not signed by the signer key, throw.
    /// </summary>
    public async Task<IList<AuthorizationDecision>> CheckOrConsumeAsync(List<string> items, bool dryRun, ResponseType responseType, ConsumptionMode consumptionMode, CancellationToken? cancellationToken)
    {
        var body = new { items, dryRun, consumptionMode = consumptionMode.ToString().ToLowerInvariant(), computerId = ComputerId };
        var reply = await SendAsync("check-or-consume", body, responseType, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
        var tokens = JsonSerializer.Deserialize<List<string>>(reply) ?? [];
        if (tokens.Count != items.Count)
        {
            throw new InvalidOperationException($"The licence server answered {tokens.Count} decisions for {items.Count} items.");
        }
        return tokens.Select(token => AuthorizationDecision.FromJwt(token, _config.SignerKey)).ToList();
    }

    /// <summary>
    /// Gives back the seat of the decision with this jti. A refused request throws.
    /// </summary>
    public async Task ReleaseLicenseAsync(string jti, ResponseType responseType)
    {
        await SendAsync("release", new { jti, computerId = ComputerId }, responseType, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the body as JSON with the sign-in's access token; JWT, the only response type, is asked
    /// for as application/jwt.
    /// </summary>
    private async Task<string> SendAsync(string path, object body, ResponseType responseType, CancellationToken cancellationToken)
    {
        var accessToken = _accessToken() ?? throw new InvalidOperationException("Not signed in.");
        using var httpClient = OAuthUtil.CreateHttpClient(_config);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, path))
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/jwt"));
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}
