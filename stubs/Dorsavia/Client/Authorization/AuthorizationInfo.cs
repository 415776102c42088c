// Stand-in for the older Dorsavia client SDK's sign-in state (EntClient.Authorization and
// EntClient.AuthorizationSerializer), written from DukeLicenseManager, which reads the token reply
// from it and stores it in the registry.
using System.Text;
using Dorsavia.Client.EntApi;

namespace Dorsavia.Client.Authorization;

public class AuthorizationInfo
{
    public AccessTokenResponse AccessTokenResponse { get; set; }
}

/// <summary>
/// Turns the client's sign-in into bytes and back. Reading it back checks the identity token's
/// signature again, so stored bytes that were changed are refused.
/// </summary>
public class AuthorizationSerializer
{
    private readonly EntClient _client;

    internal AuthorizationSerializer(EntClient client)
    {
        _client = client;
    }

    public byte[] ReadAuthorization()
    {
        var json = _client.Authorization?.AccessTokenResponse?.Json
            ?? throw new InvalidOperationException("There is no sign-in to store.");
        return Encoding.UTF8.GetBytes(json);
    }

    public void WriteAuthorization(byte[] authorization)
    {
        _client.Authorization = new AuthorizationInfo
        {
            AccessTokenResponse = AccessTokenResponse.FromJsonStringResponse(Encoding.UTF8.GetString(authorization), _client.OAuthConfig.SignerKey),
        };
    }
}
