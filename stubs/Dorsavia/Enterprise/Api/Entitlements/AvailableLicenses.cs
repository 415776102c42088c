// Stand-in for the Dorsavia licensing SDK's available-licences clients (Dorsavia.Enterprise.Api.Entitlements):
// the factory the multi-client builders and the DI extensions in 007_Cyvelio/src/Dorsavia/Enterprise
// hand out. No caller in the tree asks these clients for anything, so they carry only their binding
// to the licensing API.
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

public class AvailableLicensesClientFactory : IAvailableLicensesClientFactory
{
    private readonly DorsaviaConfig _config;
    private readonly IHttpClientFactory _httpClientFactory;

    public AvailableLicensesClientFactory(DorsaviaConfig config, IHttpClientFactory httpClientFactory)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    public IClientAvailableLicensesClient CreateClientAvailableLicensesClient() => Create();
    public ICurrentClientAvailableLicensesClient CreateCurrentClientAvailableLicensesClient() => Create();
    public ICurrentUserAvailableLicensesClient CreateCurrentUserAvailableLicensesClient() => Create();
    public IUserAvailableLicensesClient CreateUserAvailableLicensesClient() => Create();

    private AvailableLicensesClient Create()
        => new(_config.LicensingApiUrl, _httpClientFactory, _config.LicenseCheckoutHttpClientName);

    private sealed class AvailableLicensesClient(Uri licensingApiUrl, IHttpClientFactory httpClientFactory, string httpClientName)
        : IClientAvailableLicensesClient, ICurrentClientAvailableLicensesClient, IUserAvailableLicensesClient, ICurrentUserAvailableLicensesClient
    {
        public Uri LicensingApiUrl { get; } = licensingApiUrl;
        public IHttpClientFactory HttpClientFactory { get; } = httpClientFactory;
        public string HttpClientName { get; } = httpClientName;
    }
}
