using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.Pkce;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.Net.Http;
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Builder
{
	/// <summary>
	/// Authorization builder that creates a user login service with support for authenticating a user using Proof Key for Code Exchange (PKCE) code flow.
	/// </summary>
	public class PkceFlowAuthorizationBuilder : DesktopAuthorizationBuilder<ILoginService>
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sdkAssembly">SDK assembly needed to read version info.</param>
		/// <param name="authorizationTokenType">Defines the authorization token that the authorized message handler sets in Authorization header.</param>
		/// <param name="messageHandlerFactory">Factory of HTTP message handlers for API calls. <see cref="DefaultMessageHandlerFactory"/>.</param>
		public PkceFlowAuthorizationBuilder(Assembly sdkAssembly, AuthorizationTokenType authorizationTokenType, IMessageHandlerFactory messageHandlerFactory)
			: base(sdkAssembly, authorizationTokenType, messageHandlerFactory)
		{
		}

		/// <inheritdoc />
		protected override ILoginService BuildImplementation(
			DorsaviaConfig config,
			IAccessTokenRepository accessTokenRepository,
			IHttpClientFactory oidcHttpClientFactory,
			string userAgent,
			ILoggerFactory loggerFactory,
			IClock clock
		)
		{
			// Checked again because this override can be reached apart from Build's validation
			// path.
			ThrowHelper.ThrowIfNull(config, nameof(config));
			// JWKS is fetched from config.IdpJwksUri through the shared OIDC client factory, with
			// the same client name and timeout as the other identity provider calls.
			var jwksService = new JwksService(
				new JwksApiFactory(oidcHttpClientFactory, config.OidcHttpClientName, config.HttpTimeoutSecondsTimeSpan),
				config.IdpJwksUri 
			);
			
			// PKCE must open the login page in a browser, so when none was configured the system
			// default is used rather than failing.
			var browser = Browser ?? new SystemDefaultBrowser();
			var pkceClient = new PkceClient(config, oidcHttpClientFactory, config.OidcHttpClientName, jwksService, browser, loggerFactory);

			// A null LogoutStrategyFactory yields a null logout, which LoginFacade receives as is.
			var logout = LogoutStrategyFactory?.Invoke(accessTokenRepository, config);
			return new LoginFacade(pkceClient, logout, accessTokenRepository);
		}
		
		/// <inheritdoc />
		protected override void Validate(DorsaviaConfig config)
		{
			// Applies PKCE-specific checks before Build creates anything.
			var configurationValidator = new PkceClientConfigurationValidator();
			configurationValidator.Validate(config);
		}
	}
}
