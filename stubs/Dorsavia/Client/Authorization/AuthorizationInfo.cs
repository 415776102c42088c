// Stand-in for the older Dorsavia client SDK's sign-in state (EntClient.Authorization and
// EntClient.AuthorizationSerializer), written from DukeLicenseManager, which reads the token reply
// from it and stores it in the registry. The sign-in service is not here: nothing is stored or loaded.
using System.Security.Authentication;

namespace Dorsavia.Client.Authorization;

public class AuthorizationInfo
{
    public AccessTokenResponse AccessTokenResponse { get; set; }
}

public class AuthorizationSerializer
{
    /// <summary>
    /// Always throws: there is never a sign-in to store.
    /// </summary>
    public byte[] ReadAuthorization()
        => throw new InvalidOperationException("There is no sign-in to store: the older client SDK's sign-in service is not here.");

    /// <summary>
    /// Always throws: a stored sign-in is not accepted.
    /// </summary>
    public void WriteAuthorization(byte[] authorization)
        => throw new AuthenticationException("Stored sign-in refused: the older client SDK's sign-in service is not here.");
}
