/*
 * Registers an IHardwareIdGenerator singleton. It is either built by HardwareIdGeneratorFactory
 * from the registered IRuntimeInformation, or from a new RuntimeInformationWrapper when none is
 * registered, or supplied directly by the caller.
 */
using Microsoft.Extensions.DependencyInjection;
using Dorsavia.Core.HardwareIdentification;
using Dorsavia.Core.System.Runtime.InteropServices;

namespace Dorsavia.Core.Extensions.DependencyInjection;

public static class HardwareIdGeneratorServiceCollectionExtensions
{
    private static IHardwareIdGenerator CreateHardwareIdGenerator(IServiceProvider serviceProvider)
    {
        var runtimeInformation = serviceProvider.GetService<IRuntimeInformation>()
            ?? new RuntimeInformationWrapper();
        return HardwareIdGeneratorFactory.Create(runtimeInformation);
    }

    public static IServiceCollection AddHardwareIdGenerator(this IServiceCollection services)
    {
        // This uses AddSingleton rather than TryAdd, so repeated calls stack registrations and a
        // single resolve returns the last one.
        services.AddSingleton<IHardwareIdGenerator>(CreateHardwareIdGenerator);
        return services;
    }

    public static IServiceCollection AddHardwareIdGenerator(
        this IServiceCollection services,
        IHardwareIdGenerator generator)
    {
        services.AddSingleton(generator);
        return services;
    }
}
