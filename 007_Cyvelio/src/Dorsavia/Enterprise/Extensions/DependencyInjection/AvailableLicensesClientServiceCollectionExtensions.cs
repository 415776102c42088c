/*
 * Registers the available-licenses clients for dependency injection: a factory type and four
 * client interfaces, each built by asking that factory. The PKCE and device flow defaults in this
 * namespace both end by calling it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dorsavia.Enterprise.Api.Entitlements;

namespace Dorsavia.Enterprise.Extensions.DependencyInjection
{
    internal static class AvailableLicensesClientServiceCollectionExtensions
    {
        internal static IServiceCollection AddAvailableLicensesClient(this IServiceCollection services)
        {
            // Every registration is transient, so each resolve of a client interface resolves a
            // new factory and calls its matching Create method.
            return services
                .AddTransient<IAvailableLicensesClientFactory, AvailableLicensesClientFactory>()
                .AddTransient<IClientAvailableLicensesClient>(p => p.GetRequiredService<IAvailableLicensesClientFactory>().CreateClientAvailableLicensesClient())
                .AddTransient<ICurrentClientAvailableLicensesClient>(p => p.GetRequiredService<IAvailableLicensesClientFactory>().CreateCurrentClientAvailableLicensesClient())
                .AddTransient<IUserAvailableLicensesClient>(p => p.GetRequiredService<IAvailableLicensesClientFactory>().CreateUserAvailableLicensesClient())
                .AddTransient<ICurrentUserAvailableLicensesClient>(p => p.GetRequiredService<IAvailableLicensesClientFactory>().CreateCurrentUserAvailableLicensesClient())
                ;
        }
    }
}
