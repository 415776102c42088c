using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Builder;
using Dorsavia.Core.Config;
using Dorsavia.Core.Extensions.DependencyInjection;
using Dorsavia.Core.HardwareIdentification;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;
using Dorsavia.Enterprise.Api.Entitlements;
using Dorsavia.Enterprise.Api.LicenseConsumption;
using Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;
using Dorsavia.Enterprise.Jwt;

namespace Dorsavia.Enterprise.Extensions.DependencyInjection
{

    /// <summary>
    /// <see cref="IServiceCollection"/> extension methods for <see cref="IServiceCollection"/>.
    /// </summary>
    public static class AuthenticationStrategyServiceCollectionExtensions
    {
        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 Authorization Code grant
        /// that uses Proof Key for Code Exchange (PKCE) as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call to configure <see cref="DorsaviaConfigurationBuilder">DorsaVia Enterprise Licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForPkce(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent
        )
        {
            // The configuration builder function is not checked here, so a null function reaches
            // the core configuration unchanged.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);

            // Core configuration comes first because the license consumption and JWT factories
            // below resolve DorsaviaConfig, IAccessTokenRepository and IJwksStore from it at
            // resolve time.
            return ILoginServiceServiceCollectionExtensions.ConfigureDorsaviaCoreForPkce(services, configurationBuilderFunc)
                .AddDefaultsForPkceFlow(configureUserAgent);
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 Authorization Code grant
        /// that uses Proof Key for Code Exchange (PKCE) as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call asynchronously to configure <see cref="AsyncDorsaviaConfigurationBuilder">DorsaVia Enterprise Licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForPkce(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent
        )
        {
            // As in the synchronous overload, only the service collection and the user agent
            // action are checked here.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);

            return ILoginServiceServiceCollectionExtensions.ConfigureDorsaviaCoreForPkce(services, configurationBuilderFunc)
                .AddDefaultsForPkceFlow(configureUserAgent);
        }

        /// <summary>
        /// Shared tail of both code-exchange overloads. It differs from
        /// AddDefaultsForDeviceFlowCore only in registering SystemDefaultBrowser as the scoped
        /// IBrowser, since this flow has no caller-supplied browser option.
        /// </summary>
        private static IServiceCollection AddDefaultsForPkceFlow(
            this IServiceCollection services,
            Action<UserAgentBuilder> configureUserAgent
        )
        {
            // The user agent is resolved once, at registration time, against this assembly, so the
            // version in the default agent string is that of this assembly, not of the caller.
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly);
            // The license token store and repository are singletons, so every scope shares one set
            // of checked-out license tokens. The clients that use them are transient and are
            // rebuilt on each resolve.
            return Dorsavia.Core.Extensions.DependencyInjection.HttpClientServiceCollectionExtensions.AddHttpClientsForAccessTokenStrategy(services, userAgent)
                .AddTransient<ILicenseConsumptionClient>(CreateLicenseConsumptionClient)
                .AddTransient<JwtResponseProcessor>(CreateJwtResponseProcessor)
                .AddTransient<IClock, Clock>()
                .AddSingleton<ILicenseTokenStore, DefaultLicenseTokenStore>()
                .AddSingleton<ILicenseTokenRepository, LicenseTokenRepository>()
                .AddScoped<IBrowser, SystemDefaultBrowser>()
                .AddAvailableLicensesClient();
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call to configure <see cref="DorsaviaConfigurationBuilder">DorsaVia Enterprise licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <param name="launchSystemDefaultBrowser">
        /// <c>true</c> to use the system default browser to process end user authentication;<br/>
        /// <c>false</c> to use an embedded web browser.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent,
            bool launchSystemDefaultBrowser
        )
        {
            // The boolean is passed on to the core device flow configuration, which picks the
            // browser from it; no IBrowser is registered here.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);

            // The user agent is resolved before any registration, so a throwing user agent action
            // leaves the collection unchanged.
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly);
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, launchSystemDefaultBrowser);
            return services;
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call asynchronously to configure <see cref="AsyncDorsaviaConfigurationBuilder">DorsaVia Enterprise Licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <param name="launchSystemDefaultBrowser">
        /// <c>true</c> to use the system default browser to process end user authentication;<br/>
        /// <c>false</c> to use an embedded web browser.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent,
            bool launchSystemDefaultBrowser
        )
        {
            // Same steps as the synchronous overload; only the configuration builder delegate type
            // differs.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);

            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly);
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, launchSystemDefaultBrowser);
            return services;
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <typeparam name="TBrowser">
        /// Type of the browser implementation (class that implements <see cref="IBrowser"/>).
        /// </typeparam>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call to configure <see cref="DorsaviaConfigurationBuilder">DorsaVia Enterprise licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow<TBrowser>(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent
        ) where TBrowser : class, IBrowser, new()
        {
            // Overloads that take a custom browser pass false for the system browser flag and then
            // register their own IBrowser afterwards.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);

            var assembly = typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly;
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, assembly);
            // Defaults must be added first, so that the IBrowser registration below is the last
            // one and wins when a single IBrowser is resolved.
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, false);

            // Override the default system browser by the one given by the caller:
            services.AddScoped<IBrowser, TBrowser>();
            // Earlier IBrowser registrations stay in the collection, so resolving IEnumerable of
            // IBrowser still yields them too.
            return services;
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <typeparam name="TBrowser">
        /// Type of the browser implementation (class that implements <see cref="IBrowser"/>).
        /// </typeparam>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call asynchronously to configure <see cref="AsyncDorsaviaConfigurationBuilder">DorsaVia Enterprise Licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow<TBrowser>(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent
        ) where TBrowser : class, IBrowser, new()
        {
            // Same as the synchronous generic overload: defaults first, then the caller's browser
            // type as the last IBrowser registration.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);

            var assembly = typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly;
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, assembly);
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, false);

            // Override the default system browser by the one given by the caller:
            services.AddScoped<IBrowser, TBrowser>();
            return services;
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call to configure <see cref="DorsaviaConfigurationBuilder">DorsaVia Enterprise licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <param name="browser">
        /// Browser implementation that implements <see cref="IBrowser"/>.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="browser"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent,
            IBrowser browser
        )
        {
            // The browser instance is checked here so that a null instance fails at registration
            // time rather than on first resolve.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);
            ThrowHelper.ThrowIfNull(browser);

            var assembly = typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly;
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, assembly);
            // The caller's instance is registered after this call so that it overrides any default
            // browser.
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, false);

            // Override the default system browser by the one given by the caller:
            services.AddSingleton<IBrowser>(browser);
            return services;
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call asynchronously to configure <see cref="AsyncDorsaviaConfigurationBuilder">DorsaVia Enterprise Licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <param name="browser">
        /// Browser implementation that implements <see cref="IBrowser"/>.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="browser"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent,
            IBrowser browser
        )
        {
            // Same as the synchronous instance overload: the one given browser is shared as a
            // singleton across scopes.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);
            ThrowHelper.ThrowIfNull(browser);

            var assembly = typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly;
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, assembly);
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, false);

            // Override the default system browser by the one given by the caller:
            services.AddSingleton<IBrowser>(browser);
            return services;
        }

        /// <summary>
        /// Configures DorsaVia Enterprise for authenticating to the DorsaVia Enterprise cloud service with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call to configure <see cref="DorsaviaConfigurationBuilder">DorsaVia Enterprise licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <param name="browserFactory">
        /// Factory function that returns a browser implementation that implements <see cref="IBrowser"/>.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="browserFactory"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent,
            Func<IServiceProvider, IBrowser> browserFactory
        )
        {
            // The factory is checked now; otherwise a null factory would only fail when IBrowser
            // is first resolved.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);
            ThrowHelper.ThrowIfNull(browserFactory);

            var assembly = typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly;
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, assembly);
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, false);

            // Override the default system browser by the one given by the caller:
            services.AddScoped<IBrowser>(browserFactory);
            return services;
        }

        /// <summary>
        /// Configures DorsaVia Enterprise Licensing for authenticating to the DorsaVia Enterprise Licensing API with the OAuth 2.0 device flow
        /// as the authentication strategy.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="configurationBuilderFunc">
        /// Function to call asynchronously to configure <see cref="AsyncDorsaviaConfigurationBuilder">DorsaVia Enterprise licensing client configuration builder</see>.
        /// </param>
        /// <param name="configureUserAgent">
        /// The action to configure the <c>User-Agent</c> header to use in HTTP requests
        /// issued by DorsaVia core. If <paramref name="configureUserAgent"/> returns <c>null</c>
        /// or writes an empty string, <c>DorsaVia-Core.NET/{version}</c> is used.<br/>
        /// </param>
        /// <param name="browserFactory">
        /// Factory function that returns a browser implementation that implements <see cref="IBrowser"/>.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="configureUserAgent"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="browserFactory"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection ConfigureDorsaviaEnterpriseForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
            Action<UserAgentBuilder> configureUserAgent,
            Func<IServiceProvider, IBrowser> browserFactory
        )
        {
            // Same as the synchronous factory overload; the factory is called once per scope.
            ThrowHelper.ThrowIfNull(services);
            ThrowHelper.ThrowIfNull(configureUserAgent);
            ThrowHelper.ThrowIfNull(browserFactory);

            var assembly = typeof(AuthenticationStrategyServiceCollectionExtensions).Assembly;
            string? userAgent = UserAgentBuilder.ResolveUserAgentString(configureUserAgent, assembly);
            services.AddDefaultsForDeviceFlow(configurationBuilderFunc, userAgent, false);

            // Override the default system browser by the one given by the caller:
            services.AddScoped<IBrowser>(browserFactory);
            return services;
        }

        /// <summary>
        /// Device flow registrations shared by all device flow overloads. Unlike the code-exchange
        /// defaults it registers no IBrowser, leaving the browser to the core configuration or to
        /// the calling overload.
        /// </summary>
        private static IServiceCollection AddDefaultsForDeviceFlowCore(
            this IServiceCollection services,
            string userAgent
        )
        {
            return Dorsavia.Core.Extensions.DependencyInjection.HttpClientServiceCollectionExtensions.AddHttpClientsForAccessTokenStrategy(services, userAgent)
                .AddTransient<ILicenseConsumptionClient>(CreateLicenseConsumptionClient)
                .AddTransient<JwtResponseProcessor>(CreateJwtResponseProcessor)
                .AddTransient<IClock, Clock>()
                .AddSingleton<ILicenseTokenStore, DefaultLicenseTokenStore>()
                .AddSingleton<ILicenseTokenRepository, LicenseTokenRepository>()
                .AddAvailableLicensesClient();
        }

        /// <summary>
        /// Core device flow configuration runs before the license services, which depend on the
        /// DorsaviaConfig it registers.
        /// </summary>
        private static IServiceCollection AddDefaultsForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> configurationBuilderFunc,
            string userAgent,
            bool useSystemDefaultBrowser
        )
        {
            return ILoginServiceServiceCollectionExtensions.ConfigureDorsaviaCoreForDeviceFlow(services, useSystemDefaultBrowser, configurationBuilderFunc)
                .AddDefaultsForDeviceFlowCore(userAgent);
        }

        private static IServiceCollection AddDefaultsForDeviceFlow(
            this IServiceCollection services,
            Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> configurationBuilderFunc,
            string userAgent,
            bool useSystemDefaultBrowser
        )
        {
            return ILoginServiceServiceCollectionExtensions.ConfigureDorsaviaCoreForDeviceFlow(services, useSystemDefaultBrowser, configurationBuilderFunc)
                .AddDefaultsForDeviceFlowCore(userAgent);
        }

        private static ILicenseConsumptionClient CreateLicenseConsumptionClient(
            IServiceProvider serviceProvider
        )
        {
            // Runs on each resolve because the client is transient, so it always reads the current
            // DorsaviaConfig registration.
            DorsaviaConfig dorsaviaConfig = serviceProvider.GetRequiredService<DorsaviaConfig>();
            LicenseConsumptionApiClient licensesApiClient = new(
                dorsaviaConfig.LicensingApiUrl,
                serviceProvider.GetRequiredService<global::System.Net.Http.IHttpClientFactory>(),
                dorsaviaConfig.LicenseCheckoutHttpClientName
            );

            // Resolves the singleton repository, so every consumption client instance records
            // tokens into the same repository.
            ILicenseTokenRepository licenseTokenStore = serviceProvider.GetRequiredService<ILicenseTokenRepository>();
            // GetService is used because hardware identification is optional; when no generator is
            // registered, null is passed.
            IHardwareIdGenerator? hardwareIdGenerator = serviceProvider.GetService<IHardwareIdGenerator>();
            return new LicenseConsumptionClient(
                licensesApiClient,
                licenseTokenStore,
                hardwareIdGenerator
            );
        }

        /// <summary>
        /// Builds the response processor used to read JWT responses from the licensing API, with
        /// JWKS keys fetched from that API.
        /// </summary>
        private static JwtResponseProcessor CreateJwtResponseProcessor(
           IServiceProvider serviceProvider
        )
        {
            DorsaviaConfig dorsaviaConfig = serviceProvider.GetRequiredService<DorsaviaConfig>();

            Uri jwksUri = new(dorsaviaConfig.LicensingApiUrl, "/user/.well-known/jwks.json");

            // The issuer is derived from the licensing API URL together with the stored access
            // tokens.
            IssuerProvider issuerProvider = new IssuerProvider(
                dorsaviaConfig.LicensingApiUrl,
                serviceProvider.GetRequiredService<IAccessTokenRepository>()
            );

            IJwksStore jwksStore = serviceProvider.GetRequiredService<IJwksStore>();

            // It uses the same named HTTP client and timeout as license checkout, so JWKS fetches
            // follow that client's settings.
            return new JwtResponseProcessor(JwtReaderFactory.CreateReader(
                serviceProvider.GetRequiredService<global::System.Net.Http.IHttpClientFactory>(),
                dorsaviaConfig.LicenseCheckoutHttpClientName,
                dorsaviaConfig.HttpTimeoutSecondsTimeSpan,
                jwksUri,
                jwksStore,
                null,
                issuerProvider
            ));
        }
    }
}
