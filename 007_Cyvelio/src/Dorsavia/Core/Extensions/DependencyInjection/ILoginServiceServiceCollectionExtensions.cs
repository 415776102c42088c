using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.DeviceFlow;
using Dorsavia.Core.Auth.Pkce;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;

namespace Dorsavia.Core.Extensions.DependencyInjection
{
    /// <summary>
    /// Public entry points, one per login flow. Each one registers the flow-specific ILogin and
    /// facade on top of the shared defaults, then adds the configuration.
    /// </summary>
    public static class ILoginServiceServiceCollectionExtensions
    {
        // Authorization code flow with PKCE

        private static ILogin CreatePkceFlow(IServiceProvider serviceProvider)
        {
            // DorsaviaConfig is built lazily on first resolution, from the builder passed to
            // AddDorsaviaConfig.
            var dorsaviaConfig = serviceProvider.GetRequiredService<DorsaviaConfig>();
            var httpClientFactory = serviceProvider.GetRequiredService<global::System.Net.Http.IHttpClientFactory>();
            var jwksService = serviceProvider.GetRequiredService<IJwksService>();
            var browser = serviceProvider.GetRequiredService<IBrowser>();
            // A logger factory is optional, so a null value is passed through when none is
            // registered.
            var loggerFactory = serviceProvider.GetService<ILoggerFactory>();

            return new PkceClient(dorsaviaConfig, httpClientFactory, dorsaviaConfig.OidcHttpClientName, jwksService, browser, loggerFactory);
        }

        /// <summary>
        /// The defaults are added before the flow services so that the flow's registrations come
        /// last. With plain Add calls, the last registration wins when a single service is
        /// resolved.
        /// </summary>
        private static IServiceCollection ConfigureDorsaviaCoreForPkce(this IServiceCollection services)
        {
            services.AddDefaults();
            services.AddScoped<ILogin>(CreatePkceFlow);
            services.AddScoped<ILoginService, LoginFacade>();

            return services;
        }

        /// <summary>
        /// Configures dependency injection to use authorization code flow with PKCE.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="buildConfig">Config builder builder.</param>
        public static IServiceCollection ConfigureDorsaviaCoreForPkce(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> buildConfig)
        {
            // The configuration is registered after the flow, and nothing here reads it until a
            // service is resolved.
            return services.ConfigureDorsaviaCoreForPkce()
                .AddDorsaviaConfig(buildConfig);
        }

        /// <summary>
        /// <inheritdoc cref="ConfigureDorsaviaCoreForPkce(IServiceCollection, Func{DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder})"/>
        /// This overload builds the configuration asynchronously.
        /// </summary>
        public static IServiceCollection ConfigureDorsaviaCoreForPkce(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> buildConfig)
        {
            return services.ConfigureDorsaviaCoreForPkce()
                .AddDorsaviaConfig(buildConfig);
        }

        // Device flow

        private static Auth.DeviceFlow.DeviceFlowClient CreateDeviceFlowClient(IServiceProvider serviceProvider)
        {
            // The browser is optional here, unlike in PKCE. The device flow can work with a null
            // browser when neither the caller nor useSystemDefaultBrowser registers one.
            var dorsaviaConfig = serviceProvider.GetRequiredService<DorsaviaConfig>();
            var httpClientFactory = serviceProvider.GetRequiredService<global::System.Net.Http.IHttpClientFactory>();
            var browser = serviceProvider.GetService<IBrowser>();
            var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
            var jwksStore = serviceProvider.GetRequiredService<IJwksStore>();
            // A new client is built on each resolution. ILogin and IDeviceFlowLogin therefore get
            // separate instances, even within one scope.
            return new DeviceFlowClient(dorsaviaConfig, httpClientFactory, dorsaviaConfig.OidcHttpClientName, browser, loggerFactory, jwksStore, new Clock());
        }

        /// <summary>
        /// When useSystemDefaultBrowser is false, the caller must register IBrowser if one is
        /// wanted, or the device flow gets null.
        /// </summary>
        private static IServiceCollection ConfigureDorsaviaCoreForDeviceFlow(this IServiceCollection services, bool useSystemDefaultBrowser)
        {
            services.AddDefaults();
            if ( useSystemDefaultBrowser )
            {
                services.AddScoped<IBrowser, SystemDefaultBrowser>();
            }
            services.AddScoped<ILogin>(CreateDeviceFlowClient);
            services.AddScoped<IDeviceFlowLogin>(CreateDeviceFlowClient);
            services.AddScoped<IDeviceFlowLoginService, DeviceFlowLoginFacade>();
            // The same facade type backs both interfaces, but these are two separate
            // registrations, so each interface gets its own instance.
            services.AddScoped<ILoginService, DeviceFlowLoginFacade>();
            return services;
        }

        /// <summary>
        /// Configures dependency injection to use device flow.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="useSystemDefaultBrowser">Use system default browser? If <c>true</c>, <see cref="IBrowser"/> will be registered by as implemented by <see cref="SystemDefaultBrowser"/>.</param>
        /// <param name="buildConfig">Config builder builder.</param>
        public static IServiceCollection ConfigureDorsaviaCoreForDeviceFlow(this IServiceCollection services, bool useSystemDefaultBrowser, Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> buildConfig)
        {
            return services.ConfigureDorsaviaCoreForDeviceFlow(useSystemDefaultBrowser)
                .AddDorsaviaConfig(buildConfig);
        }

        /// <summary>
        /// <inheritdoc cref="ConfigureDorsaviaCoreForDeviceFlow(IServiceCollection, bool, Func{DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder})"/>
        /// This overload builds the configuration asynchronously.
        /// </summary>
        public static IServiceCollection ConfigureDorsaviaCoreForDeviceFlow(this IServiceCollection services, bool useSystemDefaultBrowser, Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> buildConfig)
        {
            return services.ConfigureDorsaviaCoreForDeviceFlow(useSystemDefaultBrowser)
                .AddDorsaviaConfig(buildConfig);
        }

        // ID token authorization strategy

        /// <summary>
        /// Configures dependency injection to use Dorsavia Core  with ID token authorization strategy.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="buildConfig">Config builder builder.</param>
        public static IServiceCollection ConfigureDorsaviaCoreForIdTokenAuthorization(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> buildConfig)
        {
            // Only the configuration and the ID token handler are registered here.
            // IIdTokenProvider and its dependencies must come from elsewhere, or resolving the
            // handler fails.
            services.AddDorsaviaConfig(buildConfig);
            services.AddScoped<IdTokenAuthorizationHttpMessageHandler>(OidcLoginDefaultsServiceCollectionExtensions.CreateIdTokenAuthHandler);
            return services;
        }

        /// <summary>
        /// <inheritdoc cref="ConfigureDorsaviaCoreForIdTokenAuthorization(IServiceCollection, Func{DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder})"/>
        /// This overload builds the configuration asynchronously.
        /// </summary>
        public static IServiceCollection ConfigureDorsaviaCoreForIdTokenAuthorization(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> buildConfig)
        {
            services.AddDorsaviaConfig(buildConfig);
            services.AddScoped<IdTokenAuthorizationHttpMessageHandler>(OidcLoginDefaultsServiceCollectionExtensions.CreateIdTokenAuthHandler);
            return services;
        }

        // Client credentials flow

        private static Auth.ClientCredentials.ClientCredentialsClient CreateClientCredentialsFlow(IServiceProvider serviceProvider)
        {
            // No ILogger is passed, so this client never logs, even when a logger factory is
            // registered.
            var dorsaviaConfig = serviceProvider.GetRequiredService<DorsaviaConfig>();
            var httpClientFactory = serviceProvider.GetRequiredService<global::System.Net.Http.IHttpClientFactory>();
            return new Auth.ClientCredentials.ClientCredentialsClient(dorsaviaConfig, httpClientFactory, dorsaviaConfig.OidcHttpClientName, null);
        }

        /// <summary>
        /// Client credentials yields no ID token, so token storage is told not to parse one.
        /// </summary>
        private static IServiceCollection ConfigureDorsaviaCoreForClientCredentialsFlow(this IServiceCollection services)
        {
            services.AddDefaults(parseIdToken: false);
            services.AddScoped<ILogin>(CreateClientCredentialsFlow);
            services.AddScoped<ILoginService, LoginFacade>();

            return services;
        }

        /// <summary>
        /// Configures dependency injection to use client credentials flow.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="buildConfig">Config builder builder.</param>
        public static IServiceCollection ConfigureDorsaviaCoreForClientCredentialsFlow(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> buildConfig)
        {
            return services.ConfigureDorsaviaCoreForClientCredentialsFlow()
                .AddDorsaviaConfig(buildConfig);
        }

        /// <summary>
        /// <inheritdoc cref="ConfigureDorsaviaCoreForClientCredentialsFlow(IServiceCollection, Func{DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder})"/>
        /// This overload builds the configuration asynchronously.
        /// </summary>
        public static IServiceCollection ConfigureDorsaviaCoreForClientCredentialsFlow(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> buildConfig)
        {
            return services.ConfigureDorsaviaCoreForClientCredentialsFlow()
                .AddDorsaviaConfig(buildConfig);
        }
    }
}
