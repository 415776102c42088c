using System.Net.Http;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.DeviceFlow;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Builder;
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.Net.Http;
using Dorsavia.Core.System;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.Validation;
using Dorsavia.Enterprise;
using Dorsavia.Enterprise.Api.Entitlements;
using Dorsavia.Enterprise.Api.LicenseConsumption;
using Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;
using Dorsavia.Enterprise.Jwt;

namespace Dorsavia.Enterprise.Builder;


/// <summary>
/// Base builder for configuring and building <see cref="ILicenseConsumptionClient"/> and a login service.
/// </summary>
/// <typeparam name="TAuthBuilder">The type of the <see cref="AuthorizationBuilder{TLogin}"/>.</typeparam>
/// <typeparam name="TLogin">The type of the login service.</typeparam>
public class LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> : ApiClientBuilder<ILicenseConsumptionClient, TAuthBuilder, TLogin>
    where TAuthBuilder : AuthorizationBuilder<TLogin>, IOpenIdJwksStoreProvider
    where TLogin : ILoginService
{ 
    /// <summary>
    /// Function for getting an <see cref="ILicenseTokenStore"/> for the authorized user(if created).
    /// </summary>
    /// <seealso cref="WithLicenseTokenStore(ILicenseTokenStore)"/>
    /// <seealso cref="WithFileBasedTokenStore(bool)"/>
    /// <seealso cref="WithFileBasedTokenStore(string, bool)"/>
    /// <seealso cref="WithFileBasedTokenStore(ILicenseTokenProtector)"/>
    /// <seealso cref="WithFileBasedTokenStore(string, ILicenseTokenProtector)"/>
    /// <seealso cref="WithFileBasedTokenStore(string, string, ILicenseTokenProtector)"/>
    private protected Func<DorsaviaConfig, ILicenseTokenStore>? TokenStoreAction { get; private set; }

    private protected IMessageHandlerFactory _innerHandlerFactory;
    private readonly TAuthBuilder _authorizationBuilder;
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientBuilder{TAuthBuilder, TLogin}"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    private protected LicenseConsumptionClientBuilder(
        Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<TAuthBuilder, TAuthBuilder> authorizationBuilderFunc, 
        TAuthBuilder authorizationBuilder,
        IMessageHandlerFactory? innerHandlerFactory = null,
        IFileSystem? fileSystem = null) : base(configurationBuilderFunc, authorizationBuilderFunc)
    {
        // A null authorization builder fails here, at construction, instead of later inside build.
        _authorizationBuilder = ThrowHelper.ThrowIfNull(authorizationBuilder, nameof(authorizationBuilder));
        // Falls back to the default handler factory when none is given.
        _innerHandlerFactory = innerHandlerFactory ?? new MessageHandlerFactory();
        // Falls back to the real file system when none is given. A substitute can be passed for
        // file-based stores.
        _fileSystem = fileSystem ?? new FileSystem();
    }

    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientBuilder{TAuthBuilder, TLogin}"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    private protected LicenseConsumptionClientBuilder(
        Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<TAuthBuilder, TAuthBuilder> authorizationBuilderFunc,
        TAuthBuilder authorizationBuilder,
        IMessageHandlerFactory? innerHandlerFactory = null,
        IFileSystem? fileSystem = null) : base(configurationBuilderFunc, authorizationBuilderFunc, null, innerHandlerFactory)
    {
        // A null authorization builder fails here, at construction, instead of later inside build.
        _authorizationBuilder = ThrowHelper.ThrowIfNull(authorizationBuilder, nameof(authorizationBuilder));
        // Falls back to the default handler factory when none is given.
        _innerHandlerFactory = innerHandlerFactory ?? new MessageHandlerFactory();
        // Falls back to the real file system when none is given.
        _fileSystem = fileSystem ?? new FileSystem();
    }

    /// <summary>
    /// Used in testing.
    /// </summary>
    private protected LicenseConsumptionClientBuilder(
        Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
        TAuthBuilder authorizationBuilder,
        IMessageHandlerFactory innerHandlerFactory) : this(configurationBuilderFunc, null, authorizationBuilder, innerHandlerFactory, null)
    { }

    /// <summary>
    /// Configures building the client to use <paramref name="licenseTokenStore"/> for storing entitlements token.
    /// </summary>
    /// <param name="licenseTokenStore">Custom token store.</param>
    /// <returns>This builder. The client configuration and login service are created lazily on demand.</returns>
    public LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> WithLicenseTokenStore(ILicenseTokenStore licenseTokenStore)
    {
        ThrowHelper.ThrowIfNull(licenseTokenStore, nameof(licenseTokenStore));
        // The same store instance is returned for every build, so clients built more than once
        // share its state. Each With* method overwrites TokenStoreAction, so the last call wins.
        TokenStoreAction = _ => licenseTokenStore;
        return this;
    }

    /// <summary>
    /// Configures building the client to use file based persistenc for entitlements token.
    /// </summary>
    /// <param name="withDataProtection">
    /// If <c>true</c>, the default license token protector is used for protecting the cached entitlements tokens.
    /// If <c>false</c>, the tokens are stored without a protector.
    /// </param>    
    /// <returns>This builder. The client configuration and login service are created lazily on demand.</returns>
    public LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> WithFileBasedTokenStore(bool withDataProtection)
    {
        // The lambda is stored now and runs at build time, when the final DorsaviaConfig exists.
        // Any config check therefore fails during build, not during configuration.
        TokenStoreAction = (config) =>
        {
            // Only this overload passes no app name and no root directory to the store. It is also
            // the only one that requires TokenPath, and it fails at build time when TokenPath is
            // empty or whitespace.
            if (string.IsNullOrWhiteSpace(config.TokenPath))
            {
                throw new InvalidOperationException("DorsaviaConfig must specify TokenPath.");
            }
            // The default protector is made from the built config inside the lambda, so each build
            // gets its own protector. When withDataProtection is false, tokens are written without
            // protection.
            var licenseTokenProtector = (withDataProtection ? DefaultLicenseProtector(config) : null);
            // The two nulls mean no app name and no root directory, so the store takes its
            // location from config.
            return new FileSystemPersistentLicenseTokenStore(null, null, config, _fileSystem, licenseTokenProtector);
        };
        return this;
    }

    /// <summary>
    /// Configures building the client to use file based persistenc for entitlements token.
    /// </summary>
    /// <param name="appName">Identifies the application, which the tokens are proivded for.</param>
    /// <param name="withDataProtection">
    /// If <c>true</c>, the default license token protector is used for protecting the cached entitlements tokens.
    /// If <c>false</c>, the tokens are stored without a protector.
    /// </param>    
    /// <returns>This builder. The client configuration and login service are created lazily on demand.</returns>
    public LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> WithFileBasedTokenStore(string appName, bool withDataProtection)
    {
        // The app name is checked when this method is called, so a bad value fails during
        // configuration, before any build.
        ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
        TokenStoreAction = (config) =>
        {
            // Same as the app-name-free overload, except that no TokenPath check happens here.
            var licenseTokenProtector = (withDataProtection ? DefaultLicenseProtector(config) : null);
            return new FileSystemPersistentLicenseTokenStore(appName, null, config, _fileSystem, licenseTokenProtector);
        };
        return this;
    }

    /// <summary>
    /// Configures building the client to use file based persistenc for entitlements token.
    /// </summary>
    /// <param name="appName">Identifies the application, which the tokens are proivded for.</param>
    /// <param name="rootDirectory">Token directory.</param>
    /// <param name="withDataProtection">
    /// If <c>true</c>, the default license token protector is used for protecting the cached entitlements tokens.
    /// If <c>false</c>, the tokens are stored without a protector.
    /// </param>    
    /// <returns>This builder. The client configuration and login service are created lazily on demand.</returns>
    public LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> WithFileBasedTokenStore(string appName, string rootDirectory, bool withDataProtection)
    {
        // Both arguments are checked when the method is called, so bad values fail during
        // configuration, before any build.
        ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
        ThrowHelper.ThrowIfNullOrWhitespace(rootDirectory, nameof(rootDirectory));
        TokenStoreAction = (config) =>
        {
            var licenseTokenProtector = (withDataProtection ? DefaultLicenseProtector(config) : null);
            return new FileSystemPersistentLicenseTokenStore(appName, rootDirectory, config, _fileSystem, licenseTokenProtector);
        };
        return this;
    }

    /// <summary>
    /// Configures building the client to use file based persistenc for entitlements token.
    /// </summary>
    /// <param name="dataProtector">Data protection implementation.</param>    
    /// <returns>This builder. The client configuration and login service are created lazily on demand.</returns>
    public LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> WithFileBasedTokenStore(ILicenseTokenProtector dataProtector)
    {
        // The given protector instance is captured and used by every store this builder creates.
        ThrowHelper.ThrowIfNull(dataProtector, nameof(dataProtector));
        TokenStoreAction = (config) =>
        {
            // The nulls leave the app name and root directory unset, so the location comes from
            // config. Unlike WithFileBasedTokenStore(bool), this overload does not check
            // TokenPath.
            return new FileSystemPersistentLicenseTokenStore(null, null, config, _fileSystem, dataProtector);
        };
        return this;
    }

    /// <summary>
    /// Configures building the client to use file based persistenc for entitlements token.
    /// </summary>
    /// <param name="appName">Identifies the application, which the tokens are proivded for.</param>
    /// <param name="dataProtector">Data protection implementation.</param>    
    /// <returns>This builder. The client configuration and login service are created lazily on demand.</returns>
    public LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> WithFileBasedTokenStore(string appName, ILicenseTokenProtector dataProtector)
    {
        // The checks run when the method is called, so bad arguments fail before any build.
        ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
        ThrowHelper.ThrowIfNull(dataProtector, nameof(dataProtector));
        TokenStoreAction = (config) =>
        {
            return new FileSystemPersistentLicenseTokenStore(appName, null, config, _fileSystem, dataProtector);
        };
        return this;
    }

    /// <summary>
    /// Configures building the client to use file based persistenc for entitlements token.
    /// </summary>
    /// <param name="appName">Identifies the application, which the tokens are proivded for.</param>
    /// <param name="rootDirectory">Token directory.</param>
    /// <param name="dataProtector">Data protection implementation.</param>    
    /// <returns>This builder. The client configuration and login service are created lazily on demand.</returns>
    public LicenseConsumptionClientBuilder<TAuthBuilder, TLogin> WithFileBasedTokenStore(string appName, string rootDirectory, ILicenseTokenProtector dataProtector)
    {
        // All three arguments are checked when the method is called, so bad values fail before any
        // build.
        ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
        ThrowHelper.ThrowIfNullOrWhitespace(rootDirectory, nameof(rootDirectory));
        ThrowHelper.ThrowIfNull(dataProtector, nameof(dataProtector));
        TokenStoreAction = (config) =>
        {
            return new FileSystemPersistentLicenseTokenStore(appName, rootDirectory, config, _fileSystem, dataProtector);
        };
        return this;
    }

    /// <summary>
    /// Builds the entitlements API client.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <param name="authorizationBuilderFunc">Called with the <typeparamref name="TAuthBuilder"/>.</param>
    /// <returns>
    /// A tuple of entitlements API client, login service and <see cref="IHttpClientFactory"/> used
    /// by the login service. The <see cref="IHttpClientFactory"/> is useful because created login service 
    /// can reuse the same HTTP client factory created by the entitlements API client factory. 
    /// Sharing HTTP client factory increases performance.
    /// </returns>
    private protected (ILicenseConsumptionClient, TLogin, IHttpClientFactory) BuildLicenseConsumptionApiClient(DorsaviaConfig config, Func<TAuthBuilder, TAuthBuilder>? authorizationBuilderFunc)
    {
        ThrowHelper.ThrowIfNull(config, nameof(config));

        // This runs before Build so its settings reach the authorization builder. Its return value
        // is ignored, so it must change the builder it is given. Each build runs it again on the
        // same builder instance.
        if (authorizationBuilderFunc != null) authorizationBuilderFunc(_authorizationBuilder);
        // The HTTP client provider is shared by the license API client, the JWT reader and,
        // through the returned tuple, the available-licenses factory. That way they all use one
        // set of named HTTP clients.
        var (service, repository, httpClientProvider) = _authorizationBuilder.Build(config);
        // The API client and the JWT reader below use the same client name,
        // LicenseCheckoutHttpClientName. Checkout calls and key downloads therefore go through the
        // same named HTTP client configuration.
        var enterprizeApiClient = new LicenseConsumptionApiClient(config.LicensingApiUrl, httpClientProvider, config.LicenseCheckoutHttpClientName);

        var jwksUri = new Uri(config.LicensingApiUrl, "/user/.well-known/jwks.json");
        // The issuer check uses LicensingApiUrl together with the repository from the
        // authorization build. Token validation therefore depends on both the configured URL and
        // the signed-in state.
        var issuerProvider = new IssuerProvider(config.LicensingApiUrl, repository);

        // The generic constraint already requires IOpenIdJwksStoreProvider. The cast only exposes
        // that interface's JwksStore, which the JWT reader below uses to resolve signing keys.
        var jwksStore = ((IOpenIdJwksStoreProvider)_authorizationBuilder) ?? throw new InvalidOperationException("The authorization builder must implement IOpenIdJwksStoreProvider.");
        // Signed license tokens in checkout responses are checked with keys from the JWKS endpoint
        // above. The reader uses the configured HTTP timeout for those requests.
        var jwtResponseProcessor = new JwtResponseProcessor(JwtReaderFactory.CreateReader(
            httpClientProvider,
            config.LicenseCheckoutHttpClientName,
            config.HttpTimeoutSecondsTimeSpan,
            jwksUri,
            jwksStore.JwksStore,
            null,
            issuerProvider
            ));

        // With no With* call, each build gets a new DefaultLicenseTokenStore. Otherwise the last
        // configured TokenStoreAction decides, and it runs here with the final built config.
        ILicenseTokenStore tokenStore = (TokenStoreAction != null ? TokenStoreAction(config) : new DefaultLicenseTokenStore());
        // The repository gets the token store, the JWT processor and a clock. Stored tokens pass
        // through this one repository.
        var tokenRepository = new LicenseTokenRepository(tokenStore, jwtResponseProcessor, new Clock());
        // HardwareIdGenerator comes from the base builder, so every checkout client built here
        // uses that same generator.
        var loginService = new LicenseConsumptionClient(enterprizeApiClient, tokenRepository, HardwareIdGenerator);
        // The service from the authorization build is returned as the login service. The provider
        // is returned too, so derived builders can share it.
        return (loginService, service, httpClientProvider);
    }

    /// <summary>
    /// Builds the entitlements API client.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <param name="authorizationBuilderFunc">Called with the <typeparamref name="TAuthBuilder"/>.</param>
    /// <returns>A tuple of entitlements API client and login service.</returns>
    protected override (ILicenseConsumptionClient apiClient, TLogin loginService) Build(DorsaviaConfig config, Func<TAuthBuilder, TAuthBuilder>? authorizationBuilderFunc)
    {
        // The HTTP client provider is dropped here. Only the multi-client builders keep it, for
        // their available-licenses factory.
        var (loginService, service, _) = BuildLicenseConsumptionApiClient(config, authorizationBuilderFunc);
        return (loginService, service);
    }
}

/// <summary>
/// Builder for configuring and building <see cref="ILicenseConsumptionClient"/> and <see cref="IDeviceFlowLoginService"/>.
/// </summary>
public class LicenseConsumptionClientDeviceFlowBuilder : LicenseConsumptionClientBuilder<DeviceFlowAuthorizationBuilder, IDeviceFlowLoginService>
{
    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientDeviceFlowBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    public LicenseConsumptionClientDeviceFlowBuilder(
        Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc)
            : this(configurationBuilderFunc, authorizationBuilderFunc, null)
    { }

    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientDeviceFlowBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    public LicenseConsumptionClientDeviceFlowBuilder(
        Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc)
            : this(configurationBuilderFunc, authorizationBuilderFunc, null)
    { }

    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientDeviceFlowBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    /// <param name="messageHandlerFactory">The message handler factory.</param>
    public LicenseConsumptionClientDeviceFlowBuilder(
        Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc,
        IMessageHandlerFactory? messageHandlerFactory) :
            base(configurationBuilderFunc, authorizationBuilderFunc, new DeviceFlowAuthorizationBuilder(typeof(DeviceFlowAuthorizationBuilder).Assembly, AuthorizationTokenType.AccessToken, messageHandlerFactory), messageHandlerFactory)
    { }

    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientDeviceFlowBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    /// <param name="messageHandlerFactory">The message handler factory.</param>
    public LicenseConsumptionClientDeviceFlowBuilder(
        Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc,
        IMessageHandlerFactory? messageHandlerFactory) :
            base(configurationBuilderFunc, authorizationBuilderFunc, new DeviceFlowAuthorizationBuilder(typeof(LicenseConsumptionClientDeviceFlowBuilder).Assembly, AuthorizationTokenType.AccessToken, messageHandlerFactory), messageHandlerFactory)
    { }
}


/// <summary>
/// Builder for configuring and building <see cref="ILicenseConsumptionClient"/> and <see cref="ILoginService"/>.
/// </summary>
public class LicenseConsumptionClientPkceBuilder : LicenseConsumptionClientBuilder<PkceFlowAuthorizationBuilder, ILoginService>
{
    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientPkceBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    public LicenseConsumptionClientPkceBuilder(
        Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc)
            : this(configurationBuilderFunc, authorizationBuilderFunc, null)
    { }

    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientPkceBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    public LicenseConsumptionClientPkceBuilder(
        Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc)
            : this(configurationBuilderFunc, authorizationBuilderFunc, null)
    { }


    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientPkceBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    /// <param name="messageHandlerFactory">The message handler factory.</param>
    public LicenseConsumptionClientPkceBuilder(
        Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc,
        IMessageHandlerFactory? messageHandlerFactory) :
            base(configurationBuilderFunc, authorizationBuilderFunc, new PkceFlowAuthorizationBuilder(typeof(LicenseConsumptionClientPkceBuilder).Assembly, AuthorizationTokenType.AccessToken, messageHandlerFactory), messageHandlerFactory)
    { }

    /// <summary>
    /// Creates a new <see cref="LicenseConsumptionClientPkceBuilder"/>.
    /// </summary>
    /// <param name="configurationBuilderFunc">The configuration function.</param>
    /// <param name="authorizationBuilderFunc">The authorization function.</param>
    /// <param name="messageHandlerFactory">The message handler factory.</param>
    public LicenseConsumptionClientPkceBuilder(
        Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
        Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc,
        IMessageHandlerFactory? messageHandlerFactory) :
            base(configurationBuilderFunc, authorizationBuilderFunc, new PkceFlowAuthorizationBuilder(typeof(LicenseConsumptionClientPkceBuilder).Assembly, AuthorizationTokenType.AccessToken, messageHandlerFactory), messageHandlerFactory)
    { }
}



/// <summary>
/// Extended <see cref="LicenseConsumptionClientDeviceFlowBuilder"/> that can create 
/// <see cref="IAvailableLicensesClient"/> instances that point to specified 
/// host.
/// </summary>
public class MultiClientDeviceFlowBuilder : LicenseConsumptionClientDeviceFlowBuilder, IAvailableLicensesClientFactory
{
    /// <summary>
    /// This stays null until Build runs. The Create* methods depend on it being set.
    /// </summary>
    private AvailableLicensesClientFactory? _availableLicensesClientFactory;

    /// <inheritdoc/>
    public MultiClientDeviceFlowBuilder(Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc, Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc) : base(configurationBuilderFunc, authorizationBuilderFunc)
    { }

    /// <inheritdoc/>
    public MultiClientDeviceFlowBuilder(Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc, Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc) : base(configurationBuilderFunc, authorizationBuilderFunc)
    { }


    /// <inheritdoc/>
    public MultiClientDeviceFlowBuilder(Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc, Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc, IMessageHandlerFactory? messageHandlerFactory) : base(configurationBuilderFunc, authorizationBuilderFunc, messageHandlerFactory)
    { }

    /// <inheritdoc/>
    public MultiClientDeviceFlowBuilder(Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc, Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc, IMessageHandlerFactory? messageHandlerFactory) : base(configurationBuilderFunc, authorizationBuilderFunc, messageHandlerFactory)
    { }

    /// <summary>
    /// Builds the entitlements API client login support.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <param name="authorizationBuilderFunc">Called with the <see cref="DeviceFlowAuthorizationBuilder"/>.</param>
    /// <returns>Entitlements API client and login "wrapper" service login service.</returns>
    protected override (ILicenseConsumptionClient apiClient, IDeviceFlowLoginService loginService) Build(DorsaviaConfig config, Func<DeviceFlowAuthorizationBuilder, DeviceFlowAuthorizationBuilder>? authorizationBuilderFunc)
    {
        var (apiClient, loginService, httpClientProvider) = BuildLicenseConsumptionApiClient(config, authorizationBuilderFunc);
        // The factory is created only during Build, from the built config and the shared HTTP
        // client provider. A later build replaces it.
        _availableLicensesClientFactory = new AvailableLicensesClientFactory(config, httpClientProvider);
        return (apiClient, loginService);
    }

    private void EnsureFactory()
    {
        // Create* calls made before a build has run fail here with a clear message instead of a
        // null dereference.
        if (_availableLicensesClientFactory == null)
        {
            throw new InvalidOperationException("Call BuildAsync to build the ILicenseConsumptionClient first");
        }
    }

    /// <inheritdoc/>
    public IClientAvailableLicensesClient CreateClientAvailableLicensesClient()
    {
        EnsureFactory();
        // The null-forgiving operator is sound because EnsureFactory has already thrown if the
        // factory was not built.
        return _availableLicensesClientFactory!.CreateClientAvailableLicensesClient();
    }

    /// <inheritdoc/>
    public ICurrentClientAvailableLicensesClient CreateCurrentClientAvailableLicensesClient()
    {
        EnsureFactory();
        // This needs a prior build, like every Create* method.
        return _availableLicensesClientFactory!.CreateCurrentClientAvailableLicensesClient();
    }
    /// <inheritdoc/>
    public ICurrentUserAvailableLicensesClient CreateCurrentUserAvailableLicensesClient()
    {
        EnsureFactory();
        // This needs a prior build, like every Create* method.
        return _availableLicensesClientFactory!.CreateCurrentUserAvailableLicensesClient();
    }

    /// <inheritdoc/>
    public IUserAvailableLicensesClient CreateUserAvailableLicensesClient()
    {
        EnsureFactory();
        // This needs a prior build, like every Create* method.
        return _availableLicensesClientFactory!.CreateUserAvailableLicensesClient();
    }
}


/// <summary>
/// Extended <see cref="LicenseConsumptionClientPkceBuilder"/> that can create 
/// <see cref="IAvailableLicensesClient"/> instances that point to specified 
/// host.
/// </summary>
public class MultiClientPkceBuilder : LicenseConsumptionClientPkceBuilder, IAvailableLicensesClientFactory
{
    /// <summary>
    /// This stays null until Build runs. The Create* methods depend on it being set.
    /// </summary>
    private AvailableLicensesClientFactory? _availableLicensesClientFactory;

    /// <inheritdoc/>
    public MultiClientPkceBuilder(Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc, Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc) : base(configurationBuilderFunc, authorizationBuilderFunc)
    { }

    /// <inheritdoc/>
    public MultiClientPkceBuilder(Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc, Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc) : base(configurationBuilderFunc, authorizationBuilderFunc)
    { }

    /// <inheritdoc/>
    public MultiClientPkceBuilder(Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc, Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc, IMessageHandlerFactory? messageHandlerFactory) : base(configurationBuilderFunc, authorizationBuilderFunc, messageHandlerFactory)
    { }

    /// <inheritdoc/>
    public MultiClientPkceBuilder(Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc, Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc, IMessageHandlerFactory? messageHandlerFactory) : base(configurationBuilderFunc, authorizationBuilderFunc, messageHandlerFactory)
    { }

    /// <summary>
    /// Builds the entitlements API client login support.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <param name="authorizationBuilderFunc">Called with the <see cref="PkceFlowAuthorizationBuilder"/>.</param>
    /// <returns>Entitlements API client and login "wrapper" service login service.</returns>
    protected override (ILicenseConsumptionClient apiClient, ILoginService loginService) Build(DorsaviaConfig config, Func<PkceFlowAuthorizationBuilder, PkceFlowAuthorizationBuilder>? authorizationBuilderFunc)
    {
        var (apiClient, loginService, httpClientProvider) = BuildLicenseConsumptionApiClient(config, authorizationBuilderFunc);
        // The factory is created only during Build, from the built config and the shared HTTP
        // client provider. A later build replaces it.
        _availableLicensesClientFactory = new AvailableLicensesClientFactory(config, httpClientProvider);
        return (apiClient, loginService);
    }

    private void EnsureFactory()
    {
        // Create* calls made before a build has run fail here with a clear message instead of a
        // null dereference.
        if (_availableLicensesClientFactory == null)
        {
            throw new InvalidOperationException("Call BuildAsync to build the ILicenseConsumptionClient first");
        }
    }

    /// <inheritdoc/>
    public IClientAvailableLicensesClient CreateClientAvailableLicensesClient()
    {
        EnsureFactory();
        // The null-forgiving operator is sound because EnsureFactory has already thrown if the
        // factory was not built.
        return _availableLicensesClientFactory!.CreateClientAvailableLicensesClient();
    }

    /// <inheritdoc/>
    public ICurrentClientAvailableLicensesClient CreateCurrentClientAvailableLicensesClient()
    {
        EnsureFactory();
        // This needs a prior build, like every Create* method.
        return _availableLicensesClientFactory!.CreateCurrentClientAvailableLicensesClient();
    }
    /// <inheritdoc/>
    public ICurrentUserAvailableLicensesClient CreateCurrentUserAvailableLicensesClient()
    {
        EnsureFactory();
        // This needs a prior build, like every Create* method.
        return _availableLicensesClientFactory!.CreateCurrentUserAvailableLicensesClient();
    }

    /// <inheritdoc/>
    public IUserAvailableLicensesClient CreateUserAvailableLicensesClient()
    {
        EnsureFactory();
        // This needs a prior build, like every Create* method.
        return _availableLicensesClientFactory!.CreateUserAvailableLicensesClient();
    }
}
