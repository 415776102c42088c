using System;
using Microsoft.Extensions.DependencyInjection;
using Dorsavia.Core.Config;

namespace Dorsavia.Core.Extensions.DependencyInjection
{
    /// <summary>
    /// Registers the configuration builder and the built DorsaviaConfig. IConfig, IOidcConfig and
    /// ILicensingApiConfig all resolve to that single DorsaviaConfig instance.
    /// </summary>
    public static class DorsaviaConfigurationBuilderServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the Dorsavia Core configuration builder as singleton service to the service collection. This makes it possible to register 
        /// additional configuration value sources, that are read when <see cref="AddDorsaviaConfig(IServiceCollection, Func{DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder})"/> or 
        /// <see cref="AddDorsaviaConfig(IServiceCollection, Func{DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder})"/> is called.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddDorsaviaConfigurationBuilder(this IServiceCollection services)
        {
            // Registered with Add rather than TryAdd, so this method runs each time a flow is
            // configured and the last registration is the one used.
            return services.AddSingleton<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder>();
        }

        /// <summary>
        /// Adds the Dorsavia Core configuration to the service collection.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="buildConfig">Config builder builder.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddDorsaviaConfig(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, DorsaviaConfigurationBuilder> buildConfig)
        {
            // The builder callback runs once, on the first resolution of DorsaviaConfig, and not at
            // registration time.
            services.AddSingleton(s => buildConfig(s.GetRequiredService<DorsaviaConfigurationBuilder>()).Build());
            // GetService returns null here if DorsaviaConfig was never registered, so consumers of
            // these interfaces would receive null.
            services.AddSingleton<IConfig>(p => p.GetService<DorsaviaConfig>());
            services.AddSingleton<IOidcConfig>(p => p.GetService<DorsaviaConfig>());
            services.AddSingleton<ILicensingApiConfig>(p => p.GetService<DorsaviaConfig>());
            return services;
        }

        /// <summary>
        /// Adds the Dorsavia Core configuration to the service collection asynchronously.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="buildConfig">Config builder builder.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddDorsaviaConfig(this IServiceCollection services, Func<DorsaviaConfigurationBuilder, AsyncDorsaviaConfigurationBuilder> buildConfig)
        {
            // .Result blocks the resolving thread until the asynchronous build completes. A
            // failure surfaces wrapped in an AggregateException.
            services.AddSingleton(s => buildConfig(s.GetRequiredService<DorsaviaConfigurationBuilder>()).BuildAsync().Result);
            services.AddSingleton<IConfig>(p => p.GetService<DorsaviaConfig>());
            services.AddSingleton<IOidcConfig>(p => p.GetService<DorsaviaConfig>());
            services.AddSingleton<ILicensingApiConfig>(p => p.GetService<DorsaviaConfig>());
            return services;
        }
    }
}
