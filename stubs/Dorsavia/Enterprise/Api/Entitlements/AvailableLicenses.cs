// Stand-in for the Dorsavia licensing SDK's available-licences clients (Dorsavia.Enterprise.Api.Entitlements):
// the factory the multi-client builders and the DI extensions in 007_Cyvelio/src/Dorsavia/Enterprise
// hand out. No caller in the tree asks these clients for anything, so they have no members.
using Dorsavia.Core.Config;

namespace Dorsavia.Enterprise.Api.Entitlements;

public interface IClientAvailableLicensesClient { }

public interface ICurrentClientAvailableLicensesClient { }

public interface IUserAvailableLicensesClient { }

public interface ICurrentUserAvailableLicensesClient { }

public interface IAvailableLicensesClientFactory
{
    IClientAvailableLicensesClient CreateClientAvailableLicensesClient();
    ICurrentClientAvailableLicensesClient CreateCurrentClientAvailableLicensesClient();
    ICurrentUserAvailableLicensesClient CreateCurrentUserAvailableLicensesClient();
    IUserAvailableLicensesClient CreateUserAvailableLicensesClient();
}

/// <summary>
/// Hands out clients bound to the configured licensing API; the configuration and HTTP client
/// factory are required even though no client member is called yet.
/// </summary>
public class AvailableLicensesClientFactory : IAvailableLicensesClientFactory
{
    public AvailableLicensesClientFactory(DorsaviaConfig config, IHttpClientFactory httpClientFactory)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(httpClientFactory);
    }

    public IClientAvailableLicensesClient CreateClientAvailableLicensesClient() => new AvailableLicensesClient();
    public ICurrentClientAvailableLicensesClient CreateCurrentClientAvailableLicensesClient() => new AvailableLicensesClient();
    public ICurrentUserAvailableLicensesClient CreateCurrentUserAvailableLicensesClient() => new AvailableLicensesClient();
    public IUserAvailableLicensesClient CreateUserAvailableLicensesClient() => new AvailableLicensesClient();

    private sealed class AvailableLicensesClient
        : IClientAvailableLicensesClient, ICurrentClientAvailableLicensesClient, IUserAvailableLicensesClient, ICurrentUserAvailableLicensesClient
    {
    }
}
