/*
 * Registers the services shared by the PKCE, device and client credentials flows: the JWKS service
 * and store, a token store, the ID and access token providers, their authorization handlers, the
 * token repository and the refresh service. Every factory here resolves DorsaviaConfig, so
 * AddDorsaviaConfig must also be called; the order does not matter, because factories run only on
 * first resolution. Providers combine the token repository and the refresh service with a new
 * Clock and the config, and the handlers wrap those providers. An ILogout that resolves to null is
 * added only if none is registered yet; a logout strategy added later replaces it.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;

namespace Dorsavia.Core.Extensions.DependencyInjection
{
    internal static class OidcLoginDefaultsServiceCollectionExtensions
    {
        /// <summary>
        /// Registered with TryAddSingleton, so a token store registered before AddDefaults is kept
        /// and this factory never runs.
        /// </summary>
        private static IAccessTokenStore CreateDefaultTokenStore(IServiceProvider _) => new DefaultAccessTokenStore();

        /// <summary>
        /// ConfigureDorsaviaCoreForIdTokenAuthorization registers this handler without calling
        /// AddDefaults, so resolving the handler there still needs an IIdTokenProvider registered
        /// some other way.
        /// </summary>
        internal static IdTokenAuthorizationHttpMessageHandler CreateIdTokenAuthHandler(IServiceProvider serviceProvider) => new IdTokenAuthorizationHttpMessageHandler(serviceProvider.GetRequiredService<IIdTokenProvider>());

        /// <summary>
        /// Registered as scoped, so each scope gets its own provider and its own Clock.
        /// </summary>
        internal static IIdTokenProvider CreateIdTokenProvider(IServiceProvider serviceProvider)
        {
            var refreshService = serviceProvider.GetRequiredService<IAccessTokenRefreshService>();
            var tokenRepository = serviceProvider.GetRequiredService<IAccessTokenRepository>();
            var config = serviceProvider.GetRequiredService<DorsaviaConfig>();
            return new IdTokenProvider(tokenRepository, refreshService, new Clock(), config);
        }

        private static AccessTokenAuthorizationHttpMessageHandler CreateAccessTokenAuthHandler(IServiceProvider serviceProvider) => new AccessTokenAuthorizationHttpMessageHandler(serviceProvider.GetRequiredService<IAccessTokenProvider>());

        private static IAccessTokenProvider CreateAccessTokenProvider(IServiceProvider serviceProvider)
        {
            var refreshService = serviceProvider.GetRequiredService<IAccessTokenRefreshService>();
            var tokenRepository = serviceProvider.GetRequiredService<IAccessTokenRepository>();
            var config = serviceProvider.GetRequiredService<DorsaviaConfig>();
            return new AccessTokenProvider(tokenRepository, refreshService, new Clock(), config);
        }

        /// <summary>
        /// parseIdToken only reaches AddAccessTokenRepository; the client credentials flow passes
        /// false.
        /// </summary>
        internal static void AddDefaults(this IServiceCollection services, bool parseIdToken = true)
        {
            services.ConfigureDefaultServices();
            services.AddDorsaviaConfigurationBuilder();

            // JWKS
            services.AddSingleton<IJwksService>(CreateJwksService);

            // Token store
            services.TryAddSingleton(CreateDefaultTokenStore);

            // ID token
            services.AddScoped(CreateIdTokenProvider);
            services.AddScoped(CreateIdTokenAuthHandler);

            // Access token
            services.AddScoped(CreateAccessTokenAuthHandler);
            services.AddScoped(CreateAccessTokenProvider);
            services.AddAccessTokenRepository(parseIdToken);

            // Access token refresh service
            services.AddScoped(CreateAccessTokenRefreshService);

            // JWKS store
            services.TryAddSingleton<IJwksStore, DefaultJwksStore>();

            // Is replaced later if using logout strategy
            services.TryAddScoped<ILogout>(_ => null);
        }

        /// <summary>
        /// Registered as a singleton, so it is built once from the OIDC client name, HTTP timeout
        /// and IdpJwksUri of DorsaviaConfig.
        /// </summary>
        private static IJwksService CreateJwksService(IServiceProvider serviceProvider)
        {
            var dorsaviaConfig = serviceProvider.GetRequiredService<DorsaviaConfig>();
            return new JwksService(
                new JwksApiFactory(serviceProvider.GetRequiredService<global::System.Net.Http.IHttpClientFactory>(), dorsaviaConfig.OidcHttpClientName, dorsaviaConfig.HttpTimeoutSecondsTimeSpan),
                dorsaviaConfig.IdpJwksUri
            );
        }

        /// <summary>
        /// Uses the same named OIDC HTTP client as the JWKS service and receives the singleton
        /// IJwksStore.
        /// </summary>
        private static IAccessTokenRefreshService CreateAccessTokenRefreshService(IServiceProvider serviceProvider)
        {
            var dorsaviaConfig = serviceProvider.GetRequiredService<DorsaviaConfig>();
            var httpClientFactory = serviceProvider.GetRequiredService<global::System.Net.Http.IHttpClientFactory>();
            var jwksStore = serviceProvider.GetRequiredService<IJwksStore>();
            return new AccessTokenRefreshService(dorsaviaConfig, httpClientFactory, dorsaviaConfig.OidcHttpClientName, new Clock(), jwksStore);
        }
    }
}
