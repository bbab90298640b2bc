/*
 * Starts the desktop program in one of three modes: a watchdog child process when "--watchdog" is
 * passed, the console front end when "--cli" is passed, and the GUI otherwise. Before the main run
 * it detaches disk images recorded by a previous session, then hooks process exit and SIGTERM so
 * mounted images are detached even on abrupt shutdown. RunMainAsync builds configuration,
 * validates options, builds the service container and stores the AppSession and IVhdService in
 * fields that EmergencyUnmount reads. EmergencyUnmount can be reached from the exit handlers, the
 * first Ctrl+C and the finally block, and a lock-guarded flag lets only the first call do any
 * work.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VallaDor.Desktop.Core.Configuration;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Extensions;
using VallaDor.Desktop.Gui;
using VallaDor.Desktop.Infrastructure.Common;
using VallaDor.Desktop.Infrastructure.Platform.MacOS;
using VallaDor.Desktop.Infrastructure.Platform.Windows;
using VallaDor.Desktop.Infrastructure.Storage;
using Serilog;

namespace VallaDor.Desktop;

public sealed class AppBootstrapper
{
    /// <summary>
    /// Guards _emergencyRan so that a signal thread, the Ctrl+C handler and the finally block
    /// cannot all enter the unmount loop at once.
    /// </summary>
    private readonly object _emergencyLock = new();
    /// <summary>
    /// Null until RunMainAsync resolves it from the container; while either of these two fields is
    /// null, EmergencyUnmount does nothing.
    /// </summary>
    private AppSession? _appSession;
    private IVhdService? _vhdService;
    /// <summary>
    /// Held in a field so the SIGTERM registration stays referenced for as long as the bootstrapper
    /// lives.
    /// </summary>
    private PosixSignalRegistration? _sigtermRegistration;
    private bool _emergencyRan;

    public async Task RunAsync(string[] args)
    {
        // Watchdog mode returns straight away, so orphan cleanup, emergency handlers and the log
        // flush in the finally block do not apply to that process.
        if (args.Contains("--watchdog"))
        {
            await RunWatchdogAsync(args);
            return;
        }

        // Blocks until stale mounts are detached, before any handler or service starts. This call
        // sits outside the try, so an exception from it, such as the unsupported-platform one,
        // leaves RunAsync without running the finally block.
        CleanupOrphansAsync().GetAwaiter().GetResult();
        SetupEmergencyHandlers();

        try
        {
            await RunMainAsync(args);
        }
        catch (Exception ex)
        {
            // Option validation failures and scheme checks in RunMainAsync end up here as a fatal
            // log entry instead of propagating.
            Log.Fatal(ex, "Application terminated unexpectedly");
        }
        finally
        {
            EmergencyUnmount();
            await Log.CloseAndFlushAsync();
        }
    }

    private static async Task RunWatchdogAsync(string[] args)
    {
        // For "--watchdog --parent-pid 1234 --mounts E|F" this yields parent pid 1234 and volumes
        // ["E", "F"]. If either flag is missing or has no value after it, the method returns
        // without logging anything.
        var pidIdx = Array.IndexOf(args, "--parent-pid");
        var mountsIdx = Array.IndexOf(args, "--mounts");
        if (pidIdx >= 0 && mountsIdx >= 0 && pidIdx + 1 < args.Length && mountsIdx + 1 < args.Length)
        {
            if (!int.TryParse(args[pidIdx + 1], out var parentPid))
            {
                Log.Error("Invalid --parent-pid value");
                return;
            }

            // Empty segments are dropped, so "E||F" still gives two volumes.
            var volumes = args[mountsIdx + 1].Split('|', StringSplitOptions.RemoveEmptyEntries);
            await WatchdogRunner.RunAsync(parentPid, volumes);
        }
    }

    private static async Task CleanupOrphansAsync()
    {
        ISecureStorage storage;
        // Linux shares the keychain-backed storage with macOS; any other OS throws before anything
        // is cleaned up.
        if (OperatingSystem.IsWindows())
            storage = new DpapiSecureStorage();
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            storage = new KeychainSecureStorage();
        else
            throw new PlatformNotSupportedException("VallaDor.Desktop requires Windows or macOS.");

        // A NullLogger is used because the service container has not been built yet.
        var activeMountsStore = new ActiveMountsStore(storage, Microsoft.Extensions.Logging.Abstractions.NullLogger<ActiveMountsStore>.Instance);
        if (await activeMountsStore.ExistsAsync())
        {
            var orphans = await activeMountsStore.LoadAsync();
            // The store is deleted only when it held at least one entry; an existing but empty
            // store is left in place.
            if (orphans.Count > 0)
            {
                Log.Warning("Found {Count} orphaned mount(s) from previous session. Cleaning up...", orphans.Count);
                foreach (var (vhdPath, mount) in orphans)
                {
                    // A failure on one entry is logged and the loop moves on, and the store is
                    // still deleted afterwards, so failed entries are not retried next start.
                    try
                    {
                        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
                            ProcessRunner.RunSync("hdiutil", ["detach", mount, "-force"], 5000);
                        else if (OperatingSystem.IsWindows())
                        {
                            // The mount here is a drive letter, so "E" becomes "E:". BitLocker
                            // locking with a forced dismount runs before the image itself is
                            // dismounted by path; timeouts are in milliseconds.
                            ProcessRunner.RunSync("manage-bde", ["-lock", mount + ":", "-ForceDismount"], 10000);
                            ProcessRunner.RunSync("powershell", ["-NoProfile", "-NonInteractive", "-Command", "Dismount-DiskImage -ImagePath '" + EscapePowerShellLiteral(vhdPath) + "' -ErrorAction SilentlyContinue"], 10000);
                        }
                        Log.Information("Cleaned up orphaned mount: {Mount}", mount);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Failed to clean orphan: {Mount}", mount);
                    }
                }
                await activeMountsStore.DeleteAsync();
            }
        }
    }

    /// <summary>
    /// Doubles each single quote, including the typographic quote characters that PowerShell also
    /// accepts as quote delimiters, so the path stays inside the single-quoted literal. For
    /// example, it's.vhdx becomes it''s.vhdx.
    /// </summary>
    private static string EscapePowerShellLiteral(string value)
    {
        return value
            .Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
    }

    private void SetupEmergencyHandlers()
    {
        // ProcessExit also fires on Environment.Exit, which covers the forced exit on the second
        // Ctrl+C.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => EmergencyUnmount();

        if (!OperatingSystem.IsWindows())
        {
            // The handler does not cancel the signal, so default termination continues once the
            // unmount returns.
            _sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => EmergencyUnmount());
        }
    }

    private void EmergencyUnmount()
    {
        lock (_emergencyLock)
        {
            // The flag is set before the null checks below, so later calls return here whatever
            // the first call found.
            if (_emergencyRan) return;
            _emergencyRan = true;
        }

        if (_appSession is null || _vhdService is null) return;

        foreach (var (_, mount) in _appSession.Mounts)
        {
            try
            {
                // On Windows the BitLocker volume is locked with forced dismount before the image
                // is detached; a non-zero exit code is only logged and the detach still runs.
                if (OperatingSystem.IsWindows())
                {
                    var blResult = ProcessRunner.RunSync("manage-bde", ["-lock", mount.Volume + ":", "-ForceDismount"], 5000);
                    if (blResult.ExitCode != 0)
                        Log.Warning("Emergency BitLocker lock failed for {Volume}: {Output}", mount.Volume, blResult.StdOut);
                }
                // Blocks for up to five seconds because the callers are synchronous handlers; on
                // timeout only a warning is logged and the detach task is left running.
                if (!_vhdService.DetachAsync(mount.VhdPath, default).Wait(TimeSpan.FromSeconds(5)))
                    Log.Warning("Emergency unmount timed out for {Volume}", mount.Volume);
            }
            catch (Exception ex)
            {
                // Each mount is handled on its own, so one failure does not stop the rest.
                Log.Warning(ex, "Emergency unmount failed for {Volume}", mount.Volume);
            }
        }
    }

    /// <summary>
    /// Sources are layered as appsettings.json, then appsettings.{DOTNET_ENVIRONMENT or
    /// Production}.json, then environment variables with the VALLADOR_ prefix, each overriding the
    /// one before; VALLADOR_VallaDor__ApiBaseUrl maps to VallaDor:ApiBaseUrl.
    /// </summary>
    private async Task RunMainAsync(string[] args)
    {
        // Build configuration
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production"}.json",
                optional: true, reloadOnChange: false)
            .AddEnvironmentVariables("VALLADOR_")
            .Build();

        // Bind + validate options
        var opts = new VallaDorOptions();
        configuration.GetSection("VallaDor").Bind(opts);
        // Throws a ValidationException on the first failed data annotation, which RunAsync logs as
        // fatal.
        System.ComponentModel.DataAnnotations.Validator.ValidateObject(opts, new System.ComponentModel.DataAnnotations.ValidationContext(opts), validateAllProperties: true);

        // Validate URL schemes
        if (!opts.ApiBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("API URL must use HTTPS: " + opts.ApiBaseUrl);
        if (!opts.WsBaseUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("WebSocket URL must use WSS: " + opts.WsBaseUrl);

        // Build DI container
        await using var provider = CreateServices(opts, configuration).BuildServiceProvider();

        // Stored in fields so EmergencyUnmount can reach them from the exit and signal handlers.
        _appSession = provider.GetRequiredService<AppSession>();
        _vhdService = provider.GetRequiredService<IVhdService>();

        using var cts = new CancellationTokenSource();
        // The first Ctrl+C keeps the process alive, unmounts, and cancels the token; the second
        // exits with code 1. Interlocked makes the count correct when the handler runs on another
        // thread.
        var ctrlCCount = 0;
        Console.CancelKeyPress += (_, e) =>
        {
            if (Interlocked.Increment(ref ctrlCCount) == 1)
            {
                e.Cancel = true;
                Log.Information("Ctrl+C received — shutting down gracefully. Press Ctrl+C again to force exit.");
                Console.Error.WriteLine("\nShutting down... Press Ctrl+C again to force exit.");
                EmergencyUnmount();
                cts.Cancel();
            }
            else
            {
                Log.Warning("Force exit requested");
                Environment.Exit(1);
            }
        };

        // Only the CLI receives the cancellation token; GuiApp.Run gets just the provider, so
        // cancelling does not reach the GUI.
        if (args.Contains("--cli"))
        {
            var cliApp = provider.GetRequiredService<App>();
            await cliApp.RunAsync(cts.Token);
        }
        else
        {
            GuiApp.Run(provider);
        }
    }

    /// <summary>
    /// The program's services: the libraries' registrations plus the CLI's WebSocketHandler and App.
    /// </summary>
    internal static ServiceCollection CreateServices(VallaDorOptions opts, IConfiguration configuration)
    {
        var services = new ServiceCollection();
        // Routes Microsoft ILogger output into the static Serilog logger.
        services.AddLogging(b => b.AddSerilog());

        services.AddVallaDorCore(opts)
            .AddVallaDorApi(opts, configuration)
            .AddVallaDorWebSocket(opts.WsBaseUrl, opts.HeartbeatIntervalSeconds)
            .AddVallaDorPlatform()
            .AddVallaDorOperations();

        services.AddVallaDorGui(opts.UpdateBaseUrl);

        // WebSocketHandler is not naturally auto-wirable — needs cross-service wiring
        services.AddSingleton(sp =>
            new WebSocketHandler(
                sp.GetRequiredService<IConnectionManager>(),
                sp.GetRequiredService<Core.Extensions.VolumeContext>(),
                sp.GetRequiredService<AppSession>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<WebSocketHandler>>(),
                opts.WsReconnectMaxSeconds));
        // Transient, so each resolution creates a new App while the WebSocketHandler inside it is
        // the shared singleton.
        services.AddTransient(sp =>
            new App(
                sp.GetRequiredService<AppSession>(),
                sp.GetRequiredService<IApiClient>(),
                sp.GetRequiredService<WebSocketHandler>(),
                sp.GetRequiredService<IDiskOperationService>(),
                sp.GetRequiredService<IIdentityService>(),
                sp.GetRequiredService<ISessionService>(),
                sp.GetRequiredService<IBrowserLauncher>(),
                sp.GetRequiredService<IFileManagerService>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>()));

        return services;
    }
}
