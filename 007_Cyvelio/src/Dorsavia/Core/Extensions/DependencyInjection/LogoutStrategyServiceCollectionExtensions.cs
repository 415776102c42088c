using Microsoft.Extensions.DependencyInjection;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Extensions.DependencyInjection
{
    /// <summary>
    /// Extension for configurating logout strategy.
    /// </summary>
    public static class LogoutStrategyServiceCollectionExtensions
    {
        /// <summary>
        /// Adds Dorsavia Enterprise User logout as the logout strategy the application uses.
        /// </summary>
        /// <param name="services">Service collection.</param>
        public static IServiceCollection AddDorsaviaEnterpriseLogout(this IServiceCollection services)
        {
            // Each logout registration uses Add, so calling another logout method afterwards
            // replaces the resolved ILogout with the last one added.
            ThrowHelper.ThrowIfNull(services, nameof(services));
            services.AddScoped<ILogout, DorsaviaEnterpriseUserLogoutService>();
            return services;
        }

        /// <summary>
        /// Adds ID token logout, also called Relying Party-Initiated logout, as the logout strategy the application uses.
        /// </summary>
        /// <param name="services">Service collection.</param>
        public static IServiceCollection AddRelyingPartyInitiatedLogout(this IServiceCollection services)
        {
            ThrowHelper.ThrowIfNull(services, nameof(services));
            services.AddScoped<ILogout, RelyingPartyInitiatedLogoutService>();
            return services;
        }

        /// <summary>
        /// Adds the given logout strategy (<see cref="ILogout"/>) as the logout strategy the application uses.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="logout">Logout strategy to use.</param>
        public static IServiceCollection AddLogout(this IServiceCollection services, ILogout logout)
        {
            ThrowHelper.ThrowIfNull(services, nameof(services));
            // The given instance is shared as a singleton across all scopes, unlike the scoped
            // built-in strategies. Null services throws, but a null logout is not checked here.
            services.AddSingleton(logout);
            return services;
        }

        /// <summary>
        /// Adds AWS Cognito logout as the logout strategy the application uses.
        /// </summary>
        /// <param name="services">Service collection.</param>
        public static IServiceCollection AddAwsCognitoLogout(this IServiceCollection services)
        {
            ThrowHelper.ThrowIfNull(services, nameof(services));
            services.AddScoped<ILogout, AwsCognitoLogoutService>();
            return services;
        }
    }
}
