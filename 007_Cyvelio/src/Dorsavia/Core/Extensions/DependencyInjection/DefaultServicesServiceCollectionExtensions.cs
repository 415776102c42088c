/*
 * Adds default singleton file-system and runtime-information services unless they are already
 * registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;

namespace Dorsavia.Core.Extensions.DependencyInjection;

public static class DefaultServicesServiceCollectionExtensions
{
    public static IServiceCollection ConfigureDefaultServices(this IServiceCollection services)
    {
        // The instance is created before TryAddSingleton checks, so it is built and then discarded
        // when a registration already exists.
        services.TryAddSingleton<IFileSystem>(new FileSystem());
        services.TryAddSingleton<IRuntimeInformation>(new RuntimeInformationWrapper());

        return services;
    }
}
