using System;
using Microsoft.Extensions.DependencyInjection;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Config;

namespace Dorsavia.Core.Extensions.DependencyInjection
{
    /// <summary>
    /// Registers named HTTP clients for the OIDC endpoints and the Licensing API. Both clients send
    /// the same User-Agent, and only the licensing client gets an authorization handler.
    /// </summary>
    public static class HttpClientServiceCollectionExtensions
    {
        /// <summary>
        /// Adds default Dorsavia Core Http clients: clients for OIDC endpoints and Licensing API, using the same User-Agent.
        /// This overload uses the default OIDC client name and the default License Checkout client name.
        /// 
        /// This overload is for usage when the consuming library is using the ID token authorization strategy.
        /// </summary>
        /// <param name="services">services</param>
        /// <param name="userAgent">User-Agent request header value</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddHttpClientsForIdTokenStrategy(this IServiceCollection services, string userAgent)
        {
            // Passing null for both names makes the general overload fall back to the default
            // client names from DorsaviaConfig.
            return AddHttpClientsForIdTokenStrategy(services, userAgent, null, null);
        }

        /// <summary>
        /// Adds default Dorsavia Core Http clients: clients for OIDC endpoints and Licensing API, using the same User-Agent.
        /// 
        /// This overload is for usage when the consuming library is using the ID token authorization strategy.
        /// </summary>
        /// <param name="services">services</param>
        /// <param name="userAgent">User-Agent request header value</param>
        /// <param name="oidcHttpClientName">The name of the OIDC HTTP client. Null to use the default name.</param>
        /// <param name="licensingHttpClientName">The name of the Licensing API HTTP client. Null to use the default name.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddHttpClientsForIdTokenStrategy(this IServiceCollection services, string userAgent, string oidcHttpClientName, string licensingHttpClientName)
        {
            return AddHttpClientsForOidcBasedStrategy<IdTokenAuthorizationHttpMessageHandler>(services, userAgent, oidcHttpClientName, licensingHttpClientName);
        }

        /// <summary>
        /// Adds default Dorsavia Core Http clients: clients for OIDC endpoints and Licensing API, using the same User-Agent.
        /// 
        /// This overload is for usage when the consuming library is using the access token authorization strategy.
        /// </summary>
        /// <param name="services">services</param>
        /// <param name="userAgent">User-Agent request header value</param>
        /// <param name="oidcHttpClientName">The name of the OIDC HTTP client. Null to use the default name.</param>
        /// <param name="licensingHttpClientName">The name of the Licensing API HTTP client. Null to use the default name.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddHttpClientsForAccessTokenStrategy(this IServiceCollection services, string userAgent, string oidcHttpClientName = null, string licensingHttpClientName = null)
        {
            return AddHttpClientsForOidcBasedStrategy<AccessTokenAuthorizationHttpMessageHandler>(services, userAgent, oidcHttpClientName, licensingHttpClientName);
        }

        /// <summary>
        /// THandler is resolved from the container for every licensing client handler, so it must
        /// be registered separately, for example by AddDefaults or
        /// ConfigureDorsaviaCoreForIdTokenAuthorization. Without that registration, creating the
        /// client fails.
        /// </summary>
        private static IServiceCollection AddHttpClientsForOidcBasedStrategy<THandler>(this IServiceCollection services, string userAgent, string oidcHttpClientName, string licensingHttpClientName) where THandler : global::System.Net.Http.DelegatingHandler
        {
            // Null, and only null, selects the default name. An empty string is kept and becomes
            // the name of the client.
            if (oidcHttpClientName == null)
            {
                oidcHttpClientName = DorsaviaConfig.DefaultOidcHttpClientName;
            }
            if (licensingHttpClientName == null)
            {
                licensingHttpClientName = DorsaviaConfig.DefaultLicenseCheckoutHttpClientName;
            }

            // The OIDC client is registered without an authorization handler, because token and
            // discovery requests must not depend on a token that this client is itself used to
            // obtain.
            services.AddHttpClient(userAgent, oidcHttpClientName);
            // The authorization handler is attached only to the licensing client, so only
            // Licensing API calls carry the token header.
            services.AddHttpClient<THandler>(userAgent, licensingHttpClientName);

            return services;
        }

        /// <summary>
        /// Adds an HttpClient, that sends the given User-Agent.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="userAgent">User agent.</param>
        /// <param name="httpClientName">HttpClient name.</param>
        public static void AddHttpClient(this IServiceCollection services, string userAgent, string httpClientName)
        {
            // A null name falls back to string.Empty, which is the factory's default unnamed
            // client. ParseAdd throws when the user agent is malformed, and that happens when the
            // client is created, not here. Handlers are recycled every 5 minutes so that DNS
            // changes are picked up.
            services.AddHttpClient(httpClientName ?? string.Empty,
                    (client) => client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent)
            ).SetHandlerLifetime(TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Adds an HttpClient, that sends the given User-Agent and uses the given message handler for authorization.
        /// </summary>
        /// <typeparam name="THandler">The type of the message handler handling authorization.</typeparam>
        /// <param name="services">Service collection.</param>
        /// <param name="userAgent">User agent.</param>
        /// <param name="httpClientName">HttpClient name.</param>
        public static void AddHttpClient<THandler>(this IServiceCollection services, string userAgent, string httpClientName) where THandler : global::System.Net.Http.DelegatingHandler
        {
            // The handler is added per client. The 5-minute handler lifetime also governs how long
            // an instance of THandler is reused.
            services.AddHttpClient(httpClientName ?? string.Empty,
                    (client) => client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent)
                ).AddHttpMessageHandler<THandler>()
                 .SetHandlerLifetime(TimeSpan.FromMinutes(5));
        }
    }
}
