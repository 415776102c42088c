/*
 * Registers access-token storage and the token repository with a service collection.
 * AddAccessTokenRepository registers a singleton factory. On first resolve, that factory pulls the
 * token store, HTTP client factory, config, JWKS store and refresh service from the container, and
 * it builds a JwtReader for ID tokens when asked to. The AddFileSystemAccessTokenStore overloads
 * check their arguments when called and build the store only at resolve. An IAccessTokenProtector
 * is optional for the store, and a null one is passed through as is.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Dorsavia.Core.Auth;
using Dorsavia.Core.Auth.TokenStore;
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.Jwt;
using Dorsavia.Core.System;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Extensions.DependencyInjection;

public static class AccessTokenRepositoryServiceCollectionExtensions
{
    public static IServiceCollection AddAccessTokenRepository(
        this IServiceCollection services)
    {

        // This overload relies on the default parseIdToken of true, so ID-token parsing stays on
        // unless the other overload is called with false.
        services.AddSingleton<IAccessTokenRepository>(s => CreateAccessTokenRepository(s));

        return services;
    }

    public static IServiceCollection AddAccessTokenRepository(
        this IServiceCollection services,
        bool parseIdToken)
    {
        services.AddSingleton<IAccessTokenRepository>(s => CreateAccessTokenRepository(s, parseIdToken));

        return services;
    }

    private static AccessTokenRepository CreateAccessTokenRepository(
        IServiceProvider serviceProvider,
        bool parseIdToken = true)
    {
        // Each GetRequiredService throws when its service is missing. This happens when the
        // repository is first resolved, not when it is registered.
        var tokenStore = serviceProvider.GetRequiredService<IAccessTokenStore>();
        var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
        var config = serviceProvider.GetRequiredService<DorsaviaConfig>();
        var jwksStore = serviceProvider.GetRequiredService<IJwksStore>();
        // The JWKS API factory is built even when parseIdToken is false, though only the JWKS
        // provider lambda below uses it.
        var jwksApiFactory = new JwksApiFactory(httpClientFactory, config.OidcHttpClientName, config.HttpTimeoutSecondsTimeSpan);
        JwtReader? jwtReader = null;
        IAccessTokenRefreshService refreshService;

        if (parseIdToken)
        {
            var idTokenIssuerProvider = new IdpIssuerProvider(config);
            // The lambda defers GetApi until the provider invokes it, so building the reader does
            // not call it.
            jwtReader = new JwtReader(
                new DefaultJwksProvider(jwksStore, () =>  jwksApiFactory.GetApi(config.IdpJwksUri)),
                idTokenIssuerProvider,
                config.IdpOAuthClientId
            );
        }

        refreshService = serviceProvider.GetRequiredService<IAccessTokenRefreshService>();

        // With parseIdToken false, jwtReader is still null here and the repository gets no reader.
        return new AccessTokenRepository(tokenStore, jwtReader, refreshService);
    }

    private static DataProtectionFacade CreateDefaultDataProtector(
        IServiceProvider serviceProvider,
        IRuntimeInformation runtimeInformation,
        IFileSystem fileSystem,
        string? rootFolderPath = null)
    {
        var config = serviceProvider.GetRequiredService<DorsaviaConfig>();
        return new DataProtectionFacade(runtimeInformation, fileSystem, config, rootFolderPath);
    }

    private static FileSystemAccessTokenStore CreateFileSystemAccessTokenStore(IServiceProvider serviceProvider, string appName)
    {
        var config = serviceProvider.GetRequiredService<IConfig>();
        // The named overloads use a registered IFileSystem when one exists and fall back to a new
        // FileSystem otherwise.
        var fileSystem = serviceProvider.GetService<IFileSystem>()
            ?? new FileSystem();
        var tokenProtector = serviceProvider.GetService<IAccessTokenProtector>();
        return new FileSystemAccessTokenStore(appName, fileSystem, config, tokenProtector);
    }

    private static FileSystemAccessTokenStore CreateFileSystemAccessTokenStore(IServiceProvider serviceProvider, string appName, string rootFolderPath)
    {
        var config = serviceProvider.GetRequiredService<IConfig>();
        var fileSystem = serviceProvider.GetService<IFileSystem>()
            ?? new FileSystem();
        var tokenProtector = serviceProvider.GetService<IAccessTokenProtector>();
        return new FileSystemAccessTokenStore(appName, rootFolderPath, config, fileSystem, tokenProtector);
    }

    public static IServiceCollection AddFileSystemAccessTokenStore(
        this IServiceCollection services,
        string appName)
    {
        services.ThrowIfNull();
        appName.ThrowIfNullOrWhitespace();

        // AddSingleton adds another registration on each call, and resolving a single
        // IAccessTokenStore returns the one added last.
        services.AddSingleton<IAccessTokenStore>(
            s => CreateFileSystemAccessTokenStore(s, appName)
        );

        return services;
    }

    public static IServiceCollection AddFileSystemAccessTokenStore(
        this IServiceCollection services,
        string appName,
        string rootFolderPath)
    {
        services.ThrowIfNull();
        appName.ThrowIfNullOrWhitespace();
        rootFolderPath.ThrowIfNullOrWhitespace();

        services.AddSingleton<IAccessTokenStore>(
            s => CreateFileSystemAccessTokenStore(s, appName, rootFolderPath)
        );

        return services;
    }

    public static IServiceCollection AddFileSystemAccessTokenStore(
        this IServiceCollection services)
    {
        services.ThrowIfNull();

        // This overload reads its settings from DorsaviaConfig, while the named overloads read from
        // IConfig.
        services.AddSingleton<IAccessTokenStore>(
            s => new FileSystemAccessTokenStore(
                s.GetRequiredService<DorsaviaConfig>(),
                new FileSystem(),
                s.GetService<IAccessTokenProtector>()));

        return services;
    }
}
