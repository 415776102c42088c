using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Dorsavia.Core.Auth;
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
	/// Base class for builders that create login services with support for authenticating a user using an OIDC token flow.
	/// </summary>
	/// <typeparam name="TLoginService">Login service type the builder creates.</typeparam>
	public abstract class OidcTokenAuthorizationBuilder<TLoginService> : AuthorizationBuilder<TLoginService>, IOpenIdJwksStoreProvider
		where TLoginService : ILoginService
	{
		/// <summary>
		/// Resolved lazily in Build because the file-based stores need the config. When null, Build
		/// falls back to DefaultAccessTokenStore.
		/// </summary>
		private Func<DorsaviaConfig, IAccessTokenStore> _tokenStoreFactory;
		
		/// <summary>
		/// A usable default, so JwtReader and the refresh service always have a store even if
		/// WithJwksStore is never called.
		/// </summary>
		private IJwksStore _jwksStore = new DefaultJwksStore();

		private readonly AuthorizationTokenType _authorizationTokenType;

		/// <summary>
		/// Maps the configured token type to the handler that writes that token into the
		/// Authorization header. A type missing from this map throws KeyNotFoundException when an
		/// authorized client is created, not at Build.
		/// </summary>
		private readonly Dictionary<AuthorizationTokenType, Func<IAccessTokenRepository, IAccessTokenRefreshService, IClock, IOidcConfig, AuthorizedHttpMessageHandler>> _handlerFactoryMethods
			= new()
			{
				[AuthorizationTokenType.IdToken] = CreateIdTokenMessageHandler,
				[AuthorizationTokenType.AccessToken] = CreateAccessTokenMessageHandler
			};

		/// <summary>
		/// When false, Build skips the JWKS and JWT reader setup and the repository receives a null
		/// reader.
		/// </summary>
		private readonly bool _parseIdToken;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sdkAssembly">SDK assembly needed to read version info.</param>
		protected OidcTokenAuthorizationBuilder(Assembly sdkAssembly, AuthorizationTokenType authorizationTokenType, IMessageHandlerFactory messageHandlerFactory)
			: this (sdkAssembly, authorizationTokenType, messageHandlerFactory, parseIdToken: true)
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sdkAssembly">SDK assembly needed to read version info.</param>
		/// <param name="parseIdToken">If true, the builder adds services for reading the ID token content.</param>
		/// <param name="messageHandlerFactory">Factory of HTTP message handlers for API calls. <see cref="DefaultMessageHandlerFactory"/>.</param>
		protected OidcTokenAuthorizationBuilder(Assembly sdkAssembly, AuthorizationTokenType authorizationTokenType, IMessageHandlerFactory messageHandlerFactory, bool parseIdToken)
			: base(sdkAssembly, messageHandlerFactory)
		{
			_authorizationTokenType = authorizationTokenType;
			_parseIdToken = parseIdToken;
		}

		/// <summary>
		/// Gets the <see cref="IJwksStore"/>
		/// </summary>
		public IJwksStore JwksStore => _jwksStore;

		/// <summary>
		/// Creates the login service implementation.
		/// </summary>
		/// <param name="config">Configuration.</param>
		/// <param name="accessTokenRepository">Access token repository.</param>
		/// <param name="oidcHttpClientFactory">Factory of HTTP clients for OIDC calls.</param>
		/// <param name="userAgent">User agent.</param>
		/// <param name="loggerFactory">Logger factory.</param>
		/// <param name="clock">Clock.</param>
		/// <returns>The login service.</returns>
		protected abstract TLoginService BuildImplementation(
			DorsaviaConfig config,
			IAccessTokenRepository accessTokenRepository,
			IHttpClientFactory oidcHttpClientFactory,
			string userAgent,
			ILoggerFactory loggerFactory,
			IClock clock
		);

		/// <summary>
		/// Sets <paramref name="tokenStore"/> as the token store to be used.
		/// </summary>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/></returns>
		/// <exception cref="ArgumentNullException">When <paramref name="tokenStore"/> is null</exception>
		public OidcTokenAuthorizationBuilder<TLoginService> WithTokenStore(IAccessTokenStore tokenStore)
		{
			ThrowHelper.ThrowIfNull(tokenStore, nameof(tokenStore));
			// The factory ignores config, so the same store instance is shared by every Build call
			// on this builder.
			_tokenStoreFactory = (_) => tokenStore;
			return this;
		}
		
		/// <summary>
		/// Sets <paramref name="jwksStore"/> as the store of JWKS caches.
		/// </summary>
		/// <param name="jwksStore">JWKS storage. Cannot be null.</param>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/></returns>
		/// <exception cref="ArgumentNullException">When <paramref name="jwksStore"/> is null</exception>
		public OidcTokenAuthorizationBuilder<TLoginService> WithJwksStore(IJwksStore jwksStore)
		{
			// ThrowIfNull returns its argument, which lets the check and the assignment happen in
			// one step.
			_jwksStore = ThrowHelper.ThrowIfNull(jwksStore, nameof(jwksStore));
			return this;
		}
		
		/// <summary>
		/// Sets the token store to be an implementation of <see cref="FileSystemAccessTokenStore"/>
		/// that stores tokens to subdirectory under the path identified by the <see cref="Environment.SpecialFolder.LocalApplicationData"/>.
		/// </summary>
		/// <param name="appName">Name of the application.</param>
		/// <param name="withDataProtection">Whether the configured token store should protect the stored tokens.</param>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/></returns>
		public OidcTokenAuthorizationBuilder<TLoginService> WithFileSystemTokenStore(string appName, bool withDataProtection)
		{
			ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
			
			// The file system and optional protector are created inside the factory because
			// DataProtectionFacade needs the config, which exists only at Build.
			_tokenStoreFactory = (config) =>
			{
				var fileSystem = new FileSystem();
				// With withDataProtection false, a null protector is passed and the store writes
				// tokens unprotected.
				var dataProtector = withDataProtection ? new DataProtectionFacade(new RuntimeInformationWrapper(), fileSystem, config) : null;
				return new FileSystemAccessTokenStore(appName, fileSystem, config, dataProtector);
			};
			return this;
		}
		
		/// <summary>
		/// Sets the token store to be an implementation of <see cref="FileSystemAccessTokenStore"/>
		/// that stores tokens to subdirectory under the path identified by the <see cref="Environment.SpecialFolder.LocalApplicationData"/>.
		/// Access token protection uses a data protector <paramref name="dataProtector"/>.
		/// </summary>
		/// <param name="appName">Name of the application.</param>
		/// <param name="dataProtector">Data protector used by the token store to protect the access token file. Cannot be null.</param>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/></returns>
		/// <exception cref="ArgumentNullException">When <paramref name="dataProtector"/> is null.</exception>
		public OidcTokenAuthorizationBuilder<TLoginService> WithFileSystemTokenStore(string appName, IAccessTokenProtector dataProtector)
		{
			ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
			ThrowHelper.ThrowIfNull(dataProtector, nameof(dataProtector));
			
			var fileSystem = new FileSystem();
			return WithFileSystemTokenStore(appName, dataProtector, fileSystem);
		}
		
		/// <summary>
		/// Sets the token store to be an implementation of <see cref="FileSystemAccessTokenStore"/>
		/// that stores tokens to subdirectory under <paramref name="rootFolderPath"/>.
		/// Access token protection uses a data protector <paramref name="dataProtector"/>.
		/// </summary>
		/// <param name="appName">Name of the application.</param>
		/// <param name="rootFolderPath">Path to the folder under which the token store creates a subdirectory to store tokens.</param>
		/// <param name="dataProtector">Data protector used by the token store to protect the access token file. Cannot be null.</param>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/></returns>
		/// <exception cref="ArgumentNullException">When <paramref name="dataProtector"/> is null.</exception>
		public OidcTokenAuthorizationBuilder<TLoginService> WithFileSystemTokenStore(string appName, string rootFolderPath, IAccessTokenProtector dataProtector)
		{
			ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
			ThrowHelper.ThrowIfNull(dataProtector, nameof(dataProtector));
			
			var fileSystem = new FileSystem();
			return WithFileSystemTokenStore(appName, dataProtector, fileSystem, rootFolderPath);
		}
		
		/// <summary>
		/// Sets the token store to be an implementation of <see cref="FileSystemAccessTokenStore"/>
		/// that uses a file system abstraction <paramref name="fileSystem"/>, and optionally stores tokens
		/// to subdirectory under <paramref name="rootFolderPath"/>.
		/// Access token protection uses a data protector <paramref name="dataProtector"/>.
		/// </summary>
		/// <param name="appName">Name of the application. Cannot be null.</param>
		/// <param name="dataProtector">Data protector used by the token store to protect the access token file. Cannot be null.</param>
		/// <param name="fileSystem">File system access used by the token store. Cannot be null.</param>
		/// <param name="rootFolderPath">Path to the folder under which the token store creates a subdirectory to store tokens. If null,
		/// defaults to the user's local data directory, which on Windows is the path identified by <see cref="Environment.SpecialFolder.LocalApplicationData"/>.</param>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/>.</returns>
		/// <exception cref="ArgumentNullException">When <paramref name="appName"/> is null.</exception>
		/// <exception cref="ArgumentNullException">When <paramref name="dataProtector"/> is null.</exception>
		/// <exception cref="ArgumentNullException">When <paramref name="fileSystem"/> is null.</exception>
		internal OidcTokenAuthorizationBuilder<TLoginService> WithFileSystemTokenStore(string appName, IAccessTokenProtector dataProtector, IFileSystem fileSystem, string rootFolderPath = null)
		{
			ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
			ThrowHelper.ThrowIfNull(dataProtector, nameof(dataProtector));
			ThrowHelper.ThrowIfNull(fileSystem, nameof(fileSystem));

			// Runs once per Build with that call's config, so TokenPath is read then and not when
			// this method is called.
			_tokenStoreFactory = (config) => {
				// The ??= writes to the captured parameter, so the first Build fixes the folder
				// and later builds reuse it even if their config differs. An explicit
				// rootFolderPath takes precedence over config.TokenPath; a blank TokenPath falls
				// back to LocalApplicationData.
				rootFolderPath ??= string.IsNullOrWhiteSpace(config.TokenPath) ? 
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : config.TokenPath;

				return new FileSystemAccessTokenStore(appName, rootFolderPath, config, fileSystem, dataProtector);
			};
			return this;
		}
		
		/// <summary>
		/// Sets the token store to be an implementation of <see cref="FileSystemAccessTokenStore"/>
		/// that stores tokens to <paramref name="rootFolderPath"/> folder.
		/// </summary>
		/// <param name="appName">Name of the application.</param>
		/// <param name="rootFolderPath">Path to the folder under which the token store creates a subdirectory to store tokens.</param>
		/// <param name="withDataProtection">Whether the configured token store should protect the stored tokens.</param>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/></returns>
		public OidcTokenAuthorizationBuilder<TLoginService> WithFileSystemTokenStore(string appName, string rootFolderPath, bool withDataProtection)
		{
			ThrowHelper.ThrowIfNullOrWhitespace(appName, nameof(appName));
			// Unlike the internal overload, this one has no fallback path, so a blank root folder
			// is rejected up front.
			ThrowHelper.ThrowIfNullOrWhitespace(rootFolderPath, nameof(rootFolderPath));

			_tokenStoreFactory = (config) => {
				var fileSystem = new FileSystem();
				var dataProtector = withDataProtection ? new DataProtectionFacade(new RuntimeInformationWrapper(), fileSystem, config) : null;
				return new FileSystemAccessTokenStore(appName, rootFolderPath, config, fileSystem, dataProtector);
			};
			return this;
		}
		
		/// <summary>
		/// Sets the token store to be an implementation of <see cref="FileSystemAccessTokenStore"/>
		/// that stores tokens to subdirectory under the path identified by the user's local data directory.
		/// </summary>
		/// <param name="withDataProtection">Whether the configured token store should protect the stored tokens.</param>
		/// <returns>This <see cref="OidcTokenAuthorizationBuilder{TLoginService}"/></returns>
		public OidcTokenAuthorizationBuilder<TLoginService> WithFileSystemTokenStore(bool withDataProtection)
		{
			_tokenStoreFactory = (config) => {
				var fileSystem = new FileSystem();
				var dataProtector = withDataProtection ? new DataProtectionFacade(new RuntimeInformationWrapper(), fileSystem, config) : null;
				// The overload without an app name or folder leaves both to
				// FileSystemAccessTokenStore's own defaults.
				return new FileSystemAccessTokenStore(config, fileSystem, dataProtector);
			};
			return this;
		}
		
		private static IdTokenAuthorizationHttpMessageHandler CreateIdTokenMessageHandler(IAccessTokenRepository accessTokenRepository, IAccessTokenRefreshService refreshService, IClock clock, IOidcConfig config)
		{
			return new IdTokenAuthorizationHttpMessageHandler(
				new IdTokenProvider(accessTokenRepository, refreshService, clock, config));
		}
		
		private static AccessTokenAuthorizationHttpMessageHandler CreateAccessTokenMessageHandler(IAccessTokenRepository accessTokenRepository, IAccessTokenRefreshService refreshService, IClock clock, IOidcConfig config)
		{
			return new AccessTokenAuthorizationHttpMessageHandler(
				new AccessTokenProvider(accessTokenRepository, refreshService, clock, config));
		}

		/// <summary>
		/// Called for every handler the rotating factory creates, so each handler gets its own
		/// clock and refresh service while sharing the one token repository.
		/// </summary>
		private AuthorizedHttpMessageHandler CreateAuthorizedMessageHandler(
			DorsaviaConfig config,
			IAccessTokenRepository accessTokenRepository,
			IHttpClientFactory oidcHttpClientFactory,
			IMessageHandlerFactory messageHandlerFactory
		)
		{
			var clock = new Clock();
			var refreshService = new AccessTokenRefreshService(
				config, oidcHttpClientFactory, config.OidcHttpClientName, clock, _jwksStore);

			// The dictionary lookup picks the ID-token or access-token handler from the type given
			// to the constructor.
			var authorizedHandler = _handlerFactoryMethods[_authorizationTokenType](
				accessTokenRepository, refreshService, clock, config);
			
			// Each authorized handler needs a fresh inner handler, because a handler instance can
			// be part of only one pipeline.
			var innerHandler = messageHandlerFactory.Create();
			authorizedHandler.InnerHandler = innerHandler;
			
			return authorizedHandler;
		}

		private JwtReader CreateJwtReader(DorsaviaConfig config, IHttpClientFactory httpClientFactory)
		{
			// JWKS requests use the OIDC client name and the configured timeout, so they follow
			// the same HTTP setup as the other identity provider calls.
			var jwksApiFactory = new JwksApiFactory(
				httpClientFactory,
				config.OidcHttpClientName,
				config.HttpTimeoutSecondsTimeSpan
			);
			var idpIssuerProvider = new IdpIssuerProvider(config);
			// The lambda defers creating the API until JWKS data is needed, so building the reader
			// makes no network call.
			var jwksProvider = new DefaultJwksProvider(_jwksStore, () => jwksApiFactory.GetApi(config.IdpJwksUri));

			// The client id is passed so the reader can check each token's audience against this
			// application.
			return new JwtReader(jwksProvider, idpIssuerProvider, config.IdpOAuthClientId);
		}

		/// <summary>
		/// Builds a login service and an HTTP client factory for creating API clients.
		/// </summary>
		/// <param name="config">Configuration.</param>
		/// <returns><see cref="ValueTuple{T1, IAccessTokenRepository, T2}"/> Tuple that consists of an implementation of 
		/// <see cref="ILoginService"/>, an implementation of <see cref="IAccessTokenRepository"/>, and an implementation 
		/// of <see cref="IHttpClientFactory"/> that is configured with a new instance of an implementation of <see cref="AuthorizedHttpMessageHandler"/>
		/// and the user agent.</returns>
		public override (TLoginService, IAccessTokenRepository, IHttpClientFactory) Build(DorsaviaConfig config, ILoggerFactory loggerFactory)
		{
			// Validation runs before any client or store is created, so an invalid config leaves
			// nothing half built.
			ThrowHelper.ThrowIfNull(config, nameof(config));
			Validate(config);
			
			var clock = new Clock();
			// Expects that the caller + implementation take care that the encapsulated HttpClient is disposed.
			var oidcHttpClientFactory = new RotatingHttpClientFactory(
				InnerHandlerFactory.Create, 
				c => config.Configure(c, UserAgent),
				clock: clock
			);
			
			// Optional creator of tokens from raw JWT.
			var jwtReader = _parseIdToken ? CreateJwtReader(config, oidcHttpClientFactory) : null;
			
			// The same refresh service is given to the repository. Authorized handlers build their
			// own, but all of them refresh into the shared repository.
			var tokenRefreshService = new AccessTokenRefreshService(config, oidcHttpClientFactory, config.OidcHttpClientName, clock, _jwksStore);

			// Take care that the same Repository instance MUST be used in both in all places.
			IAccessTokenStore tokenStore = _tokenStoreFactory != null ?
				_tokenStoreFactory(config) :
				new DefaultAccessTokenStore();

			// The last argument is passed as null, so the repository runs without whatever that
			// parameter supplies.
			var accessTokenRepository = new AccessTokenRepository(
				tokenStore,
				jwtReader,
				tokenRefreshService,
				null
			);

			// The login service receives the same repository as the authorized clients, so a token
			// stored at login is the one later attached to API calls.
			var loginService = BuildImplementation(config, accessTokenRepository, oidcHttpClientFactory, UserAgent, loggerFactory, clock);
			
			// A separate factory from the OIDC one: identity provider calls must not carry the
			// user's bearer token, while API calls go through the authorized handler.
			var authorizedClientFactory = new RotatingHttpClientFactory(
				() => CreateAuthorizedMessageHandler(config, accessTokenRepository, oidcHttpClientFactory, InnerHandlerFactory),
				c => config.Configure(c, UserAgent),
				clock: new Clock()
			);
			
			// The caller owns the returned factories and the HTTP clients they create, and must
			// dispose them.
			return (loginService, accessTokenRepository, authorizedClientFactory);
		}
	}
}
