/*
 * Registers DataProtectionFacade, with a scoped lifetime, as the implementation of
 * IAccessTokenProtector or ILicenseTokenProtector. Each factory resolves IRuntimeInformation,
 * IFileSystem and IConfig as required services, so these must be registered before a protector is
 * resolved. ConfigureDefaultServices supplies the first two. The overloads that take rootDirectory
 * pass it to the facade, and the others pass null.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;

namespace Dorsavia.Core.Extensions.DependencyInjection;

public static class DataProtectionServiceCollectionExtensions
{
    private static DataProtectionFacade CreateDataProtectionFacade(IServiceProvider serviceProvider, string? rootDirectory = null)
    {
        return new DataProtectionFacade(
            serviceProvider.GetRequiredService<IRuntimeInformation>(),
            serviceProvider.GetRequiredService<IFileSystem>(),
            serviceProvider.GetRequiredService<IConfig>(),
            rootDirectory
        );
    }

    public static IServiceCollection AddAccessTokenProtector(this IServiceCollection services)
    {
        // TryAddScoped skips registration when the interface already has one, so the first call
        // wins. Calling this and then the rootDirectory overload keeps a null root directory.
        services.TryAddScoped<IAccessTokenProtector>((IServiceProvider serviceProvider) =>
        {
            return CreateDataProtectionFacade(serviceProvider, rootDirectory: null);
        });

        return services;
    }

    public static IServiceCollection AddAccessTokenProtector(
        this IServiceCollection services,
        string rootDirectory)
    {
        services.TryAddScoped<IAccessTokenProtector>((IServiceProvider serviceProvider) =>
        {
            return CreateDataProtectionFacade(serviceProvider, rootDirectory);
        });

        return services;
    }

    public static IServiceCollection AddLicenseTokenProtector(this IServiceCollection services)
    {
        services.TryAddScoped<ILicenseTokenProtector>((IServiceProvider serviceProvider) =>
        {
            return CreateDataProtectionFacade(serviceProvider, rootDirectory: null);
        });

        return services;
    }

    public static IServiceCollection AddLicenseTokenProtector(
        this IServiceCollection services,
        string rootDirectory)
    {
        services.TryAddScoped<ILicenseTokenProtector>((IServiceProvider serviceProvider) =>
        {
            return CreateDataProtectionFacade(serviceProvider, rootDirectory);
        });

        return services;
    }
}
