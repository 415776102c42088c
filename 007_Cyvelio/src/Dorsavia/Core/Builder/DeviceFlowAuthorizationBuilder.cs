using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.DeviceFlow;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Builder;
using Dorsavia.Core.Config;
using Dorsavia.Core.Net.Http;
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Builder
{
	/// <summary>
	/// Authorization builder that creates a user login service with support for authenticating a user using Device Flow (RFC 8628).
	/// </summary>
	public class DeviceFlowAuthorizationBuilder : DesktopAuthorizationBuilder<IDeviceFlowLoginService>
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sdkAssembly">SDK assembly needed to read version info.</param>
		/// <param name="authorizationTokenType">Defines the authorization token that the authorized message handler sets in Authorization header.</param>
		/// <param name="messageHandlerFactory">Factory of HTTP message handlers for API calls. <see cref="DefaultMessageHandlerFactory"/>.</param>
		public DeviceFlowAuthorizationBuilder(Assembly sdkAssembly, AuthorizationTokenType authorizationTokenType, IMessageHandlerFactory messageHandlerFactory)
			: base(sdkAssembly, authorizationTokenType, messageHandlerFactory)
		{
		}

		/// <inheritdoc />
		protected override IDeviceFlowLoginService BuildImplementation(
			DorsaviaConfig config,
			IAccessTokenRepository accessTokenRepository,
			IHttpClientFactory oidcHttpClientFactory,
			string userAgent,
			ILoggerFactory loggerFactory,
			IClock clock
		)
		{
			// BuildImplementation is protected and may be reached without Build's own check, so
			// config is checked again before its members are read.
			ThrowHelper.ThrowIfNull(config, nameof(config));
			// Browser is passed as stored, with no system-browser fallback, so it may be null here
			// unless WithBrowser or WithSystemDefaultBrowser was called.
			var deviceFlowClient = new DeviceFlowClient(
				config,
				oidcHttpClientFactory,
				config.OidcHttpClientName,
				Browser,
				loggerFactory,
				JwksStore,
				new Clock()
			);

			// The null-conditional call keeps a missing logout strategy from throwing and hands a
			// null logout to the facade.
			var logout = LogoutStrategyFactory?.Invoke(accessTokenRepository, config);
			// The repository passed to the facade must be the same instance the token store and
			// refresh service were built around, or login and API calls would see different
			// tokens.
			return new DeviceFlowLoginFacade(deviceFlowClient, logout, accessTokenRepository);
		}
		
		/// <inheritdoc />
		protected override void Validate(DorsaviaConfig config)
		{
			// Runs before anything is constructed in Build, so a config that does not fit device
			// flow fails fast instead of failing midway through wiring.
			var configurationValidator = new DeviceFlowConfigurationValidator();
			configurationValidator.Validate(config);
		}
	}
}
