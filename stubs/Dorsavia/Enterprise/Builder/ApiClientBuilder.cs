// Stand-in for the Dorsavia licensing SDK's ApiClientBuilder<TClient, TAuthBuilder, TLogin>, the base
// of LicenseConsumptionClientBuilder in 007_Cyvelio/src/Dorsavia/Enterprise/Builder: it reads the
// configuration, then lets the derived builder build the API client and the login service.
using Dorsavia.Core.Auth;
using Dorsavia.Core.Builder;
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.HardwareIdentification;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;

namespace Dorsavia.Enterprise.Builder;

public abstract class ApiClientBuilder<TClient, TAuthBuilder, TLogin>
    where TAuthBuilder : AuthorizationBuilder<TLogin>
    where TLogin : ILoginService
{
    private readonly Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder>? _configurationBuilderFunc;
    private readonly Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder>? _asyncConfigurationBuilderFunc;
    private readonly Func<TAuthBuilder, TAuthBuilder>? _authorizationBuilderFunc;

    private protected ApiClientBuilder(
        Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<TAuthBuilder, TAuthBuilder>? authorizationBuilderFunc,
        IHardwareIdGenerator? hardwareIdGenerator = null)
    {
        _configurationBuilderFunc = configurationBuilderFunc ?? throw new ArgumentNullException(nameof(configurationBuilderFunc));
        _authorizationBuilderFunc = authorizationBuilderFunc;
        HardwareIdGenerator = hardwareIdGenerator;
    }

    private protected ApiClientBuilder(
        Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<TAuthBuilder, TAuthBuilder>? authorizationBuilderFunc,
        IHardwareIdGenerator? hardwareIdGenerator,
        IMessageHandlerFactory? innerHandlerFactory)
    {
        _asyncConfigurationBuilderFunc = configurationBuilderFunc ?? throw new ArgumentNullException(nameof(configurationBuilderFunc));
        _authorizationBuilderFunc = authorizationBuilderFunc;
        HardwareIdGenerator = hardwareIdGenerator;
    }

    /// <summary>
    /// Sent as the device id with licence requests; null sends none.
    /// </summary>
    protected IHardwareIdGenerator? HardwareIdGenerator { get; private set; }

    /// <summary>
    /// Uses this platform's hardware id generator.
    /// </summary>
    public ApiClientBuilder<TClient, TAuthBuilder, TLogin> AddHardwareIdGenerator()
    {
        HardwareIdGenerator = HardwareIdGeneratorFactory.Create(new RuntimeInformationWrapper());
        return this;
    }

    private protected ILicenseTokenProtector DefaultLicenseProtector(DorsaviaConfig config)
        => new DataProtectionFacade(new RuntimeInformationWrapper(), new FileSystem(), config);

    protected abstract (TClient apiClient, TLogin loginService) Build(DorsaviaConfig config, Func<TAuthBuilder, TAuthBuilder>? authorizationBuilderFunc);

    /// <summary>
    /// Reads the configuration and builds the client and the login service. Nothing is sent until
    /// the login service signs in.
    /// </summary>
    public async Task<(TClient apiClient, TLogin loginService)> BuildAsync()
    {
        var config = _configurationBuilderFunc != null
            ? _configurationBuilderFunc(new DorsaviaConfigurationBuilder()).Build()
            : await _asyncConfigurationBuilderFunc!(new DorsaviaConfigurationBuilder()).BuildAsync().ConfigureAwait(false);
        return Build(config, _authorizationBuilderFunc);
    }
}
