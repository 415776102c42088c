// Stand-in for the Dorsavia licensing SDK's authorization builder base and its companions
// (Dorsavia.Core.Builder AuthorizationBuilder<TLogin>, AuthorizationTokenType, IMessageHandlerFactory,
// MessageHandlerFactory, IOpenIdJwksStoreProvider, IAssemblyWrapper), written from
// OidcTokenAuthorizationBuilder and the builders deriving from it in 007_Cyvelio/src/Dorsavia.
using System.Reflection;
using Microsoft.Extensions.Logging;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;

namespace Dorsavia.Core.Builder;

/// <summary>
/// Which token the authorized message handler puts in the Authorization header.
/// </summary>
public enum AuthorizationTokenType
{
    AccessToken,
    IdToken,
}

/// <summary>
/// Creates the innermost handler of each HTTP pipeline the builders set up.
/// </summary>
public interface IMessageHandlerFactory
{
    HttpMessageHandler Create();
}

public class MessageHandlerFactory : IMessageHandlerFactory
{
    public HttpMessageHandler Create() => new HttpClientHandler();
}

public interface IOpenIdJwksStoreProvider
{
    IJwksStore JwksStore { get; }
}

internal interface IAssemblyWrapper
{
    string Name { get; }
    string PackageVersion { get; }
    string FileVersion { get; }
    string AssemblyVersion { get; }
}

/// <summary>
/// Builds a login service, the token repository behind it and an HTTP client factory whose clients
/// carry the signed-in user's token.
/// </summary>
public abstract class AuthorizationBuilder<TLogin>
    where TLogin : ILoginService
{
    protected AuthorizationBuilder(Assembly sdkAssembly, IMessageHandlerFactory? messageHandlerFactory)
    {
        UserAgentBuilder = new UserAgentBuilder(sdkAssembly);
        InnerHandlerFactory = messageHandlerFactory ?? new MessageHandlerFactory();
    }

    /// <summary>
    /// Configures the application part of the User-Agent that every request sends.
    /// </summary>
    public UserAgentBuilder UserAgentBuilder { get; }

    protected string UserAgent => UserAgentBuilder.BuildUserAgentString();

    protected IMessageHandlerFactory InnerHandlerFactory { get; }

    /// <summary>
    /// Checks the configuration for this flow before anything is built.
    /// </summary>
    protected abstract void Validate(DorsaviaConfig config);

    public abstract (TLogin, IAccessTokenRepository, IHttpClientFactory) Build(DorsaviaConfig config, ILoggerFactory? loggerFactory);

    public (TLogin, IAccessTokenRepository, IHttpClientFactory) Build(DorsaviaConfig config) => Build(config, null);
}
