/*
 * Registers the desktop client's services in a dependency-injection container through six
 * extension methods, each returning the same collection so calls can be chained. Some
 * registrations resolve services added by other methods: ActiveMountsStore needs ISecureStorage
 * from AddVallaDorPlatform, and HeartbeatService needs AppSession from AddVallaDorCore. Factories
 * run only when a service is first resolved, so the order of these calls does not matter, but
 * every method a service depends on must be called before the provider is built. Invalid
 * configuration surfaces either here, as an exception during registration, or later, when a
 * service is first resolved.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VallaDor.Desktop.Core.Configuration;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Gui;
using VallaDor.Desktop.Infrastructure.Api;
using VallaDor.Desktop.Infrastructure.Platform;
using VallaDor.Desktop.Infrastructure.Security;
using VallaDor.Desktop.Infrastructure.Services;
using VallaDor.Desktop.Infrastructure.Storage;
using VallaDor.Desktop.Infrastructure.WebSocket;

namespace VallaDor.Desktop.Extensions;

public static class ServiceCollectionExtensions
{
    // ── Core services ────────────────────────────────────────────────────────

    public static IServiceCollection AddVallaDorCore(
        this IServiceCollection services,
        VallaDorOptions opts)
    {
        // Matching is case-insensitive, so "sha256" maps to OaepSHA256; any other name throws
        // during registration, before the container is built.
        var oaepPadding = opts.OaepPadding.ToUpperInvariant() switch
        {
            "SHA1" => RSAEncryptionPadding.OaepSHA1,
            "SHA256" => RSAEncryptionPadding.OaepSHA256,
            "SHA384" => RSAEncryptionPadding.OaepSHA384,
            "SHA512" => RSAEncryptionPadding.OaepSHA512,
            _ => throw new InvalidOperationException(
                $"Unsupported OaepPadding: '{opts.OaepPadding}'. Must be SHA1, SHA256, SHA384, or SHA512."),
        };

        services.AddSingleton<AppSession>();
        // These instances are built now, with their paths fixed at registration, and the container
        // hands out this same object for every request.
        services.AddSingleton<ICrashReportingConsent>(
            new CrashReportingConsent(AppDataPaths.BaseDir));
        // The key size is passed through unchecked; only the padding name is validated above.
        services.AddSingleton<ICryptoProvider>(
            new RsaCryptoProvider(opts.RsaKeySize, oaepPadding));
        services.AddSingleton<IDiskDiscoveryService>(
            new DiskDiscoveryService(AppDataPaths.VaultsDir));
        // Factory registration because ISecureStorage is chosen per OS in AddVallaDorPlatform;
        // AddVallaDorPlatform must also be called or this resolve throws when the store is first
        // requested.
        services.AddSingleton<IActiveMountsStore>(sp =>
            new ActiveMountsStore(
                sp.GetRequiredService<ISecureStorage>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ActiveMountsStore>>()));
        services.AddSingleton<IIdentityService, IdentityService>();
        services.AddSingleton<ISessionService, SessionService>();

        return services;
    }

    // ── API client ────────────────────────────────────────────────────────────

    public static IServiceCollection AddVallaDorApi(
        this IServiceCollection services,
        VallaDorOptions opts,
        IConfiguration config)
    {
        // Binds the "VallaDor:Retry" section by name; renaming the section silently leaves retry
        // options at their defaults.
        services.Configure<VallaDorRetryOptions>(config.GetSection("VallaDor:Retry"));
        // A singleton store gives every consumer the same token instance, while the handler is
        // transient so that each handler chain built for the client gets its own instance.
        services.AddSingleton<BearerTokenStore>();
        services.AddTransient<BearerTokenHandler>();

        // Typed client: resolving IApiClient yields a VallaDorApiClient whose requests pass
        // through BearerTokenHandler before reaching the socket handler. That handler recycles
        // pooled connections after five minutes, so long-lived clients pick up DNS changes.
        services.AddHttpClient<IApiClient, VallaDorApiClient>(client =>
        {
            // The Uri is parsed when the client is created, not at registration, so a relative or
            // malformed ApiBaseUrl throws on first resolve of IApiClient.
            client.BaseAddress = new Uri(opts.ApiBaseUrl);
            // A request that runs longer than 30 seconds is cancelled and surfaces as a
            // TaskCanceledException.
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            // Produces a header such as "VallaDor-Desktop/1.0 (WORKSTATION1)", using the local
            // machine name.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"VallaDor-Desktop/1.0 ({Environment.MachineName})");
        }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        }).AddHttpMessageHandler<BearerTokenHandler>();

        return services;
    }

    // ── WebSocket ─────────────────────────────────────────────────────────────

    public static IServiceCollection AddVallaDorWebSocket(
        this IServiceCollection services,
        string wsBaseUrl,
        int heartbeatSeconds)
    {
        // Singleton, so the heartbeat service and any other consumer share one socket client;
        // heartbeatSeconds becomes a TimeSpan, e.g. 30 gives a 30-second interval.
        services.AddSingleton<IWebSocketClient>(sp =>
            new VallaDorWebSocketClient(
                wsBaseUrl,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VallaDorWebSocketClient>>()));

        // Depends on AppSession from AddVallaDorCore; that method must also be registered.
        services.AddSingleton<IHeartbeatService>(sp =>
            new HeartbeatService(
                sp.GetRequiredService<IWebSocketClient>(),
                sp.GetRequiredService<AppSession>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HeartbeatService>>(),
                TimeSpan.FromSeconds(heartbeatSeconds)));

        services.AddSingleton<IConnectionManager, ConnectionManager>();

        return services;
    }

    // ── Platform services ─────────────────────────────────────────────────────

    public static IServiceCollection AddVallaDorPlatform(this IServiceCollection services)
    {
        // The OS is checked once at registration. Linux also receives the implementations from the
        // MacOS namespace.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ISecureStorage, Infrastructure.Platform.Windows.DpapiSecureStorage>();
            services.AddSingleton<IVolumeEncryptionService, Infrastructure.Platform.Windows.ManageBdeService>();
            services.AddSingleton<IVhdService, Infrastructure.Platform.Windows.VirtDiskVhdService>();
        }
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            services.AddSingleton<ISecureStorage, Infrastructure.Platform.MacOS.KeychainSecureStorage>();
            services.AddSingleton<IVolumeEncryptionService, Infrastructure.Platform.MacOS.NoOpVolumeEncryptionService>();
            services.AddSingleton<IVhdService, Infrastructure.Platform.MacOS.HdiutilDiskService>();
        }
        else
        {
            // Thrown during registration, so an unsupported OS fails at startup rather than on
            // first use.
            throw new PlatformNotSupportedException("VallaDor.Desktop requires Windows or macOS.");
        }

        // Registered on both supported branches, independent of the OS-specific services above.
        services.AddSingleton<IBrowserLauncher, BrowserLauncher>();
        services.AddSingleton<IFileManagerService, FileManagerService>();

        return services;
    }

    // ── Disk operations ───────────────────────────────────────────────────────

    public static IServiceCollection AddVallaDorOperations(this IServiceCollection services)
    {
        services.AddSingleton<IWatchdogService, WatchdogService>();
        services.AddSingleton<IDiskOperationService, DiskOperationService>();
        // The factory passes VolumeContext the same IDiskOperationService singleton registered on
        // the line before.
        services.AddSingleton<VolumeContext>(sp =>
            new VolumeContext(
                sp.GetRequiredService<IDiskOperationService>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VolumeContext>>()));

        return services;
    }

    // ── GUI services ──────────────────────────────────────────────────────────

    public static IServiceCollection AddVallaDorGui(
        this IServiceCollection services,
        string updateBaseUrl)
    {
        // Transient, so each resolve returns a new facade.
        services.AddTransient<GuiServiceFacade>();
        // The update base URL is captured now and used by the single update service instance.
        services.AddSingleton<IUpdateService>(sp =>
            new VelopackUpdateService(updateBaseUrl,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VelopackUpdateService>>()));

        return services;
    }
}
