using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.System.IO;
using Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;

namespace Dorsavia.Enterprise.Extensions.DependencyInjection
{
    /// <summary>
    /// <see cref="IServiceCollection"/> extension methods for <see cref="ILicenseTokenStore"/>.
    /// </summary>
    public static class LicenseTokenStoreServiceCollectionExtensions
    {
        /// <summary>
        /// Registers token store <see cref="FileSystemPersistentLicenseTokenStore"/> as the <see cref="ILicenseTokenStore"/>.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection AddFileLicenseTokenStore(
            this IServiceCollection services
        )
        {
            // This registration is added after the defaults, so it is the one resolved for
            // ILicenseTokenStore when the defaults were already registered. The store is built
            // lazily on first resolve.
            services.AddSingleton<ILicenseTokenStore>(
                (IServiceProvider sp) =>
                    CreateFileSystemLicenseTokenStore(sp)
            );
            return services;
        }

        /// <summary>
        /// Registers token store <see cref="FileSystemPersistentLicenseTokenStore"/> as the <see cref="ILicenseTokenStore"/>
        /// using the given application name.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="appName">
        /// The name of the application. <see cref="FileSystemPersistentLicenseTokenStore"/> uses the application name to store tokens in
        /// applications specific sub-directory.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection AddFileLicenseTokenStore(
            this IServiceCollection services,
            string? appName
        )
        {
            // appName is captured by the lambda and read only when the store is first resolved.
            services.AddSingleton<ILicenseTokenStore>(
                (IServiceProvider sp) =>
                    CreateFileSystemLicenseTokenStore(sp, appName)
            );
            return services;
        }

        /// <summary>
        /// Registers token store <see cref="FileSystemPersistentLicenseTokenStore"/> as the <see cref="ILicenseTokenStore"/>
        /// using the given application name, and root directory.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="appName">
        /// The name of the application. <see cref="FileSystemPersistentLicenseTokenStore"/> uses the application name to store tokens in
        /// applications specific sub-directory. If <c>null</c>, the name of the process is used instead.
        /// </param>
        /// <param name="rootDirectory">
        /// The root directory to use.<br/>
        /// Default value is <c>null</c>, which means that the default root directory is used.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        public static IServiceCollection AddFileLicenseTokenStore(
            this IServiceCollection services,
            string? appName,
            string? rootDirectory
        )
        {
            // Both values are captured and passed through unchanged; their null handling is left
            // to the store.
            services.AddSingleton<ILicenseTokenStore>(
                (IServiceProvider sp) =>
                    CreateFileSystemLicenseTokenStore(sp, appName, rootDirectory)
            );
            return services;
        }

        private static FileSystemPersistentLicenseTokenStore CreateFileSystemLicenseTokenStore(
            IServiceProvider serviceProvider,
            string? appName = null,
            string? rootDirectory = null
        )
        {
            // DorsaviaConfig and IFileSystem are required, so resolving the store throws if either
            // is missing. The token protector is optional, and null is passed when none is
            // registered.
            return new FileSystemPersistentLicenseTokenStore(
                appName,
                rootDirectory,
                serviceProvider.GetRequiredService<DorsaviaConfig>(),
                serviceProvider.GetRequiredService<IFileSystem>(),
                serviceProvider.GetService<ILicenseTokenProtector>()
            );
        }

        /// <summary>
        /// Registers the given token store as the <see cref="ILicenseTokenStore"/>.
        /// </summary>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <param name="tokenStore">
        /// The token store.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection AddLicenseTokenStore(
            this IServiceCollection services,
            ILicenseTokenStore tokenStore
        )
        {
            // The given instance is shared as a singleton. Because it is added rather than
            // replaced, it overrides earlier registrations only when it is registered after them.
            services.AddSingleton(tokenStore);
            return services;
        }

        /// <summary>
        /// Registers the time token store that implements <see cref="ILicenseTokenStore"/>
        /// as the <see cref="ILicenseTokenStore"/>.
        /// </summary>
        /// <typeparam name="TLicenseTokenStore">
        /// The type providing the <see cref="ILicenseTokenStore"/>.
        /// </typeparam>
        /// <param name="services">
        /// The service collection to extend.
        /// </param>
        /// <returns>
        /// The extended service collection.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="services"/> is <c>null</c>.
        /// </exception>
        public static IServiceCollection AddLicenseTokenStore<TLicenseTokenStore>(
            this IServiceCollection services
        ) where TLicenseTokenStore : class, ILicenseTokenStore
        {
            // This registration wins over the default store only when it is added after it.
            services.AddSingleton<ILicenseTokenStore, TLicenseTokenStore>();
            return services;
        }
    }
}
