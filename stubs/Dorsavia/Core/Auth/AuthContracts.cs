// Stand-in for the Dorsavia licensing SDK's sign-in contracts (Dorsavia.Core.Auth ILogin, ILogout,
// ILoginService, IDeviceFlowLogin, IDeviceFlowLoginService, IAccessTokenRefreshService, IBrowser),
// written from the login clients, facades and builders in 007_Cyvelio/src/Dorsavia.
using Dorsavia.Core.Auth.DeviceFlow;

namespace Dorsavia.Core.Auth;

/// <summary>
/// One sign-in flow (PKCE, device flow, client credentials).
/// </summary>
public interface ILogin
{
    Task<TokenResponse> LoginAsync(CancellationToken cancellationToken);
}

/// <summary>
/// One sign-out flow.
/// </summary>
public interface ILogout
{
    Task LogoutAsync(CancellationToken cancellationToken);
}

/// <summary>
/// What an application signs in and out through: a flow wrapped with the token repository.
/// </summary>
public interface ILoginService
{
    Task<TokenResponse?> LoginAsync();

    Task LogoutAsync();
}

/// <summary>
/// The two steps of the device flow, so a caller can show the user code between them.
/// </summary>
public interface IDeviceFlowLogin
{
    Task<DeviceAuthorizationResponse> AuthorizeAsync(CancellationToken cancellationToken);

    Task<TokenResponse> PollForTokenAsync(DeviceAuthorizationResponse deviceAuthorizationResponse, CancellationToken cancellationToken);
}

/// <summary>
/// The login service of the device flow.
/// </summary>
public interface IDeviceFlowLoginService : ILoginService
{
}

public interface IAccessTokenRefreshService
{
    /// <summary>
    /// Null when the token cannot be refreshed or the refresh is refused.
    /// </summary>
    Task<TokenResponse?> RefreshAsync(TokenResponse currentToken);
}

/// <summary>
/// Opens a page for the user; the result, if any, comes back through a localhost listener.
/// </summary>
public interface IBrowser
{
    void OpenUrl(Uri url);
}
