/*
 * Runs the console session loop: after the banner and device-identity setup, it repeatedly signs
 * in, connects the WebSocket, shows the main menu, and on leaving the menu locks mounts and
 * disconnects. A flag set by the WebSocket's AuthExpired event is shared by the loops. The menu
 * checks it before each choice, and the outer loop uses it to choose between clearing the saved
 * session and a full sign-out. Cancelling the token ends quietly, and the WebSocket handler is
 * disposed on every way out.
 */
using Microsoft.Extensions.Logging;
using Spectre.Console;
using VallaDor.Desktop.Cli.Components;
using VallaDor.Desktop.Cli.Screens;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop;

/// <summary>
/// The `--cli` mode: signs in (restoring a saved session where it can), connects the WebSocket
/// and runs the main menu until the user exits. Whatever is mounted is locked on sign-out and exit.
/// </summary>
public sealed class App
{
    private readonly AppSession _session;
    private readonly IApiClient _api;
    private readonly WebSocketHandler _webSocket;
    private readonly IDiskOperationService _diskOps;
    private readonly IIdentityService _identity;
    private readonly ISessionService _sessionService;
    private readonly IBrowserLauncher _browser;
    private readonly IFileManagerService _fileManager;
    private readonly ILogger<App> _logger;
    /// <summary>
    /// Written by the AuthExpired handler and read by both loops; volatile makes that write visible
    /// across threads.
    /// </summary>
    private volatile bool _authExpired;

    public App(
        AppSession session,
        IApiClient api,
        WebSocketHandler webSocket,
        IDiskOperationService diskOps,
        IIdentityService identity,
        ISessionService sessionService,
        IBrowserLauncher browser,
        IFileManagerService fileManager,
        ILogger<App> logger)
    {
        _session = session;
        _api = api;
        _webSocket = webSocket;
        _diskOps = diskOps;
        _identity = identity;
        _sessionService = sessionService;
        _browser = browser;
        _fileManager = fileManager;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        Banner.Show();
        await _identity.InitializeAsync(ct);
        _session.TransitionTo(AppState.SignedOut);
        _webSocket.SetupHandlers(ct);
        _webSocket.AuthExpired += () => _authExpired = true;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // False means the user declined to retry or cancellation was requested; returning
                // still runs the finally block.
                if (!await SignInAsync(ct)) return;

                // Reset before each connect so an expiry from the previous session does not end
                // the new menu at once.
                _authExpired = false;
                // A successful SignInAsync has restored or saved a token, so BearerToken is
                // expected to be set here.
                await _webSocket.ConnectAsync(_session.BearerToken!, ct);
                var action = await MenuLoopAsync(ct);

                // Mounts are locked on every way out of the menu. On Exit the session is neither
                // cleared nor signed out, so the next start can restore it.
                await LockAndDisconnectAsync();
                if (action == MenuAction.Exit) return;
                // An expired token only clears the local session; otherwise SignOutAsync runs.
                if (_authExpired) await _sessionService.ClearSessionAsync(ct);
                else await _sessionService.SignOutAsync(ct);
                AnsiConsole.MarkupLine("[grey]Signed out.[/]");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            _webSocket.Dispose();
        }
    }

    /// <summary>
    /// Restores the saved session, or signs in with the browser code, then makes sure the device is
    /// registered. False when the user gives up.
    /// </summary>
    private async Task<bool> SignInAsync(CancellationToken ct)
    {
        // With a restored session, registration is skipped when the state is already
        // DeviceRegistered.
        if (await _sessionService.TryRestoreAsync(ct))
        {
            try
            {
                if (_session.State == AppState.DeviceRegistered || await _sessionService.RegisterDeviceAsync(ct))
                {
                    // The disk list is fetched but unused. A refused token surfaces here as an
                    // auth-expired exception and falls through to the device flow.
                    await _api.GetDisksAsync(ct);
                    AnsiConsole.MarkupLine("[green]Session restored.[/]");
                    return true;
                }
                AnsiConsole.MarkupLine("[red]Device registration failed. Please sign in again.[/]");
            }
            catch (VallaDorApiException ex) when (ex.IsAuthExpired)
            {
                AnsiConsole.MarkupLine("[yellow]Session expired. Please sign in again.[/]");
            }
            // Reached after failed registration or an expired token, so the browser sign-in starts
            // from a cleared session.
            await _sessionService.ClearSessionAsync(ct);
        }

        while (!ct.IsCancellationRequested)
        {
            var token = await new DeviceFlowScreen(_api, _browser).RunAsync(ct);
            // A null token means the device flow ended without a token, which leads straight to
            // the retry prompt.
            if (token is not null)
            {
                await _sessionService.SaveTokenAsync(token, ct);
                if (await _sessionService.RegisterDeviceAsync(ct))
                {
                    _logger.LogInformation("Signed in, device {DeviceId}", _session.DeviceId);
                    return true;
                }
                AnsiConsole.MarkupLine("[red]This device is already registered on another account.[/]");
                await _sessionService.ClearSessionAsync(ct);
            }
            if (ct.IsCancellationRequested || !AnsiConsole.Confirm("Try signing in again?")) return false;
        }
        return false;
    }

    private async Task<MenuAction> MenuLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_authExpired)
            {
                AnsiConsole.MarkupLine("[yellow]Session expired. Please sign in again.[/]");
                return MenuAction.SignOut;
            }

            var action = MainMenuScreen.Show();
            switch (action)
            {
                case MenuAction.Disks:
                    await new DiskListScreen(_api, _diskOps, _fileManager, _session).RunAsync(ct);
                    break;
                case MenuAction.CreateDisk:
                    await new DiskCreateScreen(_diskOps).RunAsync(ct);
                    break;
                case MenuAction.ViewStatus:
                    StatusScreen.Show(_session, _webSocket.IsConnected);
                    break;
                default:
                    // Any action other than the three handled ones, such as SignOut or Exit,
                    // leaves the menu and is returned to RunAsync.
                    return action;
            }
        }
        // Only reached on cancellation, which is treated as Exit.
        return MenuAction.Exit;
    }

    private async Task LockAndDisconnectAsync()
    {
        // The spinner and lock run only when something is mounted.
        if (_session.MountCount > 0)
            await SpinnerHelper.RunAsync("Locking mounted disks...", _webSocket.LockAllMountsAsync);
        _webSocket.StopHeartbeat();
        await _webSocket.DisconnectAsync();
    }
}
