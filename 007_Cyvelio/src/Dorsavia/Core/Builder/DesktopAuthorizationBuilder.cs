using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.DeviceFlow;
using Dorsavia.Core.Auth.Pkce;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.Net.Http;
using Dorsavia.Core.System;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Builder
{
	/// <summary>
	/// Base class for desktop application login service builders.
	/// </summary>
	/// <typeparam name="T"><see cref="ILoginService"/></typeparam>
	public abstract class DesktopAuthorizationBuilder<T> : OidcTokenAuthorizationBuilder<T>
		where T: ILoginService
	{
		/// <summary>
		/// Only set through WithBrowser or WithSystemDefaultBrowser, so it stays null until one of
		/// them is called; callers that need a browser fall back to a fresh SystemDefaultBrowser at
		/// build time.
		/// </summary>
		private protected IBrowser Browser
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Holds a factory rather than a logout service, because the token repository and config
		/// the service needs exist only once Build runs. Null means no logout strategy was chosen,
		/// and the login facades then receive a null logout.
		/// </summary>
		private protected Func<IAccessTokenRepository, DorsaviaConfig, ILogout> LogoutStrategyFactory
		{
			get;
			private set;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sdkAssembly">SDK assembly needed to read version info.</param>
		/// <param name="authorizationTokenType">Defines the authorization token that the authorized message handler sets in Authorization header.</param>
		/// <param name="messageHandlerFactory">Factory of HTTP message handlers for API calls. <see cref="DefaultMessageHandlerFactory"/>.</param>
		protected DesktopAuthorizationBuilder(Assembly sdkAssembly, AuthorizationTokenType authorizationTokenType, IMessageHandlerFactory messageHandlerFactory)
			: base(sdkAssembly, authorizationTokenType, messageHandlerFactory)
		{
		}

		/// <summary>
		/// Sets the implementation of <see cref="IBrowser"/> to be used for opening login page with the system web browser.
		/// </summary>
		/// <param name="browser">New browser. Cannot be null</param>
		/// <returns>This <see cref="DesktopAuthorizationBuilder{T}"/></returns>
		/// <exception cref="ArgumentNullException">When <paramref name="browser"/> is null.</exception>
		public DesktopAuthorizationBuilder<T> WithBrowser(IBrowser browser)
		{
			// Checked here so a null browser fails at configuration time instead of surfacing
			// later when a login page is opened.
			ThrowHelper.ThrowIfNull(browser, nameof(browser));
			Browser = browser;
			return this;
		}

		/// <summary>
		/// Sets the browser to be an implementation of <see cref="SystemDefaultBrowser"/>.
		/// </summary>
		/// <returns>This <see cref="DesktopAuthorizationBuilder{T}"/></returns>
		public DesktopAuthorizationBuilder<T> WithSystemDefaultBrowser()
		{
			Browser = new SystemDefaultBrowser();
			return this;
		}
		
		/// <summary>
		/// Sets the logout service to be an implementation of <see cref="DorsaviaEnterpriseUserLogoutService"/>.
		/// </summary>
		/// <returns>This <see cref="DesktopAuthorizationBuilder{T}"/></returns>
		public DesktopAuthorizationBuilder<T> WithDorsaviaEnterpriseLogout()
		{
			// Only the factory is stored, so the browser is read when the logout service is
			// created. A browser set after this call is still used.
			LogoutStrategyFactory = DorsaviaEnterpriseUserLogoutServiceFactory;
			return this;
		}

		private DorsaviaEnterpriseUserLogoutService DorsaviaEnterpriseUserLogoutServiceFactory(IAccessTokenRepository accessTokenRepository, DorsaviaConfig config)
		{
			// The fallback lets the logout strategy work when no browser was configured. The
			// browser is read at build time, so the order of the With calls does not matter.
			var browser = Browser ?? new SystemDefaultBrowser();
			return new DorsaviaEnterpriseUserLogoutService(config, accessTokenRepository, browser);
		}

		/// <summary>
		/// Sets the logout service to be an implementation of <see cref="RelyingPartyInitiatedLogoutService"/>.
		/// </summary>
		/// <returns>This <see cref="DesktopAuthorizationBuilder{T}"/></returns>
		public DesktopAuthorizationBuilder<T> WithRelyingPartyInitiatedLogout()
		{
			LogoutStrategyFactory = RelyingPartyInitiatedLogoutFactory;
			return this;
		}

		private RelyingPartyInitiatedLogoutService RelyingPartyInitiatedLogoutFactory(IAccessTokenRepository accessTokenRepository, DorsaviaConfig config)
		{
			var browser = Browser ?? new SystemDefaultBrowser();
			return new RelyingPartyInitiatedLogoutService(config, browser, accessTokenRepository);
		}
		
		/// <summary>
		/// Sets <paramref name="logout"/> as the logout service to be used.
		/// </summary>
		/// <returns>This <see cref="DesktopAuthorizationBuilder{T}"/></returns>
		public DesktopAuthorizationBuilder<T> WithLogout(ILogout logout)
		{
			// The same instance is returned for every build and ignores the repository and config
			// passed in, so the caller owns its wiring. A null logout is accepted and yields no
			// logout service.
			LogoutStrategyFactory = (_, _) => logout;
			return this;
		}

		/// <summary>
		/// Sets the logout service to be an implementation of <see cref="AwsCognitoLogoutService"/>.
		/// </summary>
		/// <returns>This <see cref="DesktopAuthorizationBuilder{T}"/></returns>
		public DesktopAuthorizationBuilder<T> WithAwsCognitoLogout()
		{
			LogoutStrategyFactory = AwsCognitoLogoutFactory;
			return this;
		}

		private AwsCognitoLogoutService AwsCognitoLogoutFactory(IAccessTokenRepository accessTokenRepository, DorsaviaConfig config)
		{
			// The browser is resolved the same way as in the other logout factories, so all three
			// behave alike when no browser was set.
			var browser = Browser ?? new SystemDefaultBrowser();
			return new AwsCognitoLogoutService(config, browser, accessTokenRepository);
		}
	}
}
