/*
 * The Avalonia application object runs the desktop client's lifecycle. After framework startup it
 * restores a session and shows either the device-flow login window or the main window. While a
 * main window exists, it wires WebSocket pong, event and disconnect handlers that lock volumes,
 * refresh the disk list and restart a cancellable reconnect loop. The commands and a named-pipe
 * listener bring the current window forward. Every shutdown path goes through one guarded cleanup
 * that locks all volumes and disposes the connection before the lifetime is told to exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Gui.Services;
using VallaDor.Desktop.Gui.ViewModels;
using VallaDor.Desktop.Gui.Views;
using System.IO.Pipes;
using System.Windows.Input;

namespace VallaDor.Desktop.Gui;

public class App : Application
{
    /// <summary>
    /// Assigned in ResolveServices when framework initialization completes; the command lambdas
    /// created in Initialize read it only when they are invoked.
    /// </summary>
    private GuiServiceFacade _services = null!;
    private ILogger<App> _logger = null!;
    /// <summary>
    /// Whichever window is current, login or main; ShowWindowCommand, the About dialog and the
    /// activation pipe all act on it.
    /// </summary>
    private Window? _activeWindow;
    private MainViewModel? _mainVm;
    private CancellationTokenSource? _reconnectCts;
    private CancellationTokenSource? _activationListenerCts;
    private readonly Lock _reconnectLock = new();
    /// <summary>
    /// When true, the main window's Closing handler lets the close go ahead instead of hiding the
    /// window.
    /// </summary>
    private volatile bool _forceClose;
    /// <summary>
    /// Holds 0 or 1 and is set only through Interlocked.Exchange in ShutdownCleanup; it is an int
    /// so Interlocked and Volatile can operate on it.
    /// </summary>
    private int _isShuttingDown;
    private GuiWsEventRouter? _wsEventRouter;
    /// <summary>
    /// Passed to ReconnectWithBackoffAsync as its maximum-seconds argument.
    /// </summary>
    private const int ReconnectMaxSeconds = 30;

    private VolumeContext VolumeCtx => _services.VolumeCtx;

    private void ResolveServices()
    {
        _services = GuiApp.Services.GetRequiredService<GuiServiceFacade>();
        _logger = _services.LogFactory.CreateLogger<App>();
    }

    public ICommand ShowWindowCommand { get; private set; } = null!;
    public ICommand AboutCommand { get; private set; } = null!;
    public ICommand LockAllCommand { get; private set; } = null!;
    public ICommand QuitCommand { get; private set; } = null!;

    public override void Initialize()
    {
        ShowWindowCommand = new RelayCommand(ActivateWindow);
        // The dialog is modal over the current window only when that window is visible; otherwise,
        // for example when the main window is hidden, it opens as a standalone window.
        AboutCommand = new RelayCommand(() =>
        {
            var vm = new AboutViewModel(_services.CrashReportingConsent);
            var dialog = new AboutWindow { DataContext = vm };

            var owner = _activeWindow;
            if (owner is not null && owner.IsVisible)
                dialog.ShowDialog(_activeWindow!);
            else
                dialog.Show();
        });

        LockAllCommand = new AsyncRelayCommand(async () =>
        {
            await VolumeCtx.LockAllAndClearAsync();
            _mainVm?.ClearMountedDisks();
        });

        // Sets _forceClose before shutdown so the main window's Closing handler does not cancel
        // the close; outside a classic desktop lifetime the command does nothing.
        QuitCommand = new AsyncRelayCommand(() =>
        {
            _forceClose = true;
            return ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                ? ShutdownAndExitAsync(desktop)
                : Task.CompletedTask;
        });

        // Bindings in the application XAML resolve against this object, so they can reach the
        // command properties above.
        DataContext = this;
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        ResolveServices();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The process stays alive while the main window is hidden or while the login and main
            // windows swap; only an explicit Shutdown call ends it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The first request is cancelled and replaced with async cleanup; once _isShuttingDown
            // is 1, the later desktop.Shutdown call from ShutdownAndExitAsync passes through
            // uncancelled.
            desktop.ShutdownRequested += (_, e) =>
            {
                if (Volatile.Read(ref _isShuttingDown) != 0) return;

                e.Cancel = true;
                _forceClose = true;
                _ = ShutdownAndExitAsync(desktop).FireAndForget(_logger, "ShutdownAndExit");
            };

            _ = InitAndShowAsync(desktop).FireAndForget(_logger, "InitAndShow");
        }

        StartActivationListener();
        base.OnFrameworkInitializationCompleted();
    }

    private async Task InitAndShowAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The order is: identity first, then a SignedOut baseline state, then the restore attempt,
        // which may move the session to Authenticated.
        await _services.Identity.InitializeAsync();
        _services.Session.TransitionTo(AppState.SignedOut);

        if (!await _services.SessionService.TryRestoreAsync())
        {
            ShowLoginWindow();
            return;
        }

        // Device registration is attempted only when the restore left the session Authenticated;
        // if it fails, the session is cleared and the login window is shown.
        if (_services.Session.State == AppState.Authenticated)
        {
            if (!await _services.SessionService.RegisterDeviceAsync())
            {
                await _services.SessionService.ClearSessionAsync();
                ShowLoginWindow("Device registration failed. Please sign in again.");
                return;
            }
        }

        // The disk fetch acts as a probe: only an auth-expired API error sends the user to login,
        // and any other failure still opens the main window.
        try
        {
            await _services.Api.GetDisksAsync();
            ShowMainWindow();
        }
        catch (VallaDorApiException ex) when (ex.IsAuthExpired)
        {
            await _services.SessionService.ClearSessionAsync();
            ShowLoginWindow("Session expired. Please sign in again.");
        }
        catch (Exception)
        {
            ShowMainWindow();
        }
    }

    private void ShowLoginWindow(string? message = null)
    {
        var flowVm = new DeviceFlowViewModel(
            _services.Api,
            _services.SessionService,
            _services.Browser,
            _services.Session);

        if (message is not null)
            flowVm.ErrorMessage = message;

        var window = new DeviceFlowWindow { DataContext = flowVm };
        _activeWindow = window;
        // On success the login window is closed and its view model disposed, then ShowMainWindow
        // replaces _activeWindow.
        flowVm.LoginSucceeded += () =>
        {
            window.Close();
            flowVm.Dispose();
            ShowMainWindow();
        };

        window.Show();
    }

    private void ShowMainWindow()
    {
        // A fresh watcher and view model are built for each main window; the previous view model
        // is disposed in the SessionExpired or SignOutRequested handler.
        var mountWatcher = new MountWatcherService(
            _services.Session,
            _services.Discovery,
            _services.LogFactory.CreateLogger<MountWatcherService>());

        _mainVm = new MainViewModel(
            _services.Api,
            _services.DiskOps,
            _services.SessionService,
            _services.Connection,
            mountWatcher,
            _services.FileManager,
            _services.Session,
            _services.LogFactory.CreateLogger<MainViewModel>(),
            _services.CrashReportingConsent,
            _services.UpdateService);

        var mainWindow = new MainWindow { DataContext = _mainVm };

        // Without _forceClose, closing only hides the window, so the app keeps running and any
        // mounts stay in place.
        mainWindow.Closing += (_, e) =>
        {
            if (_forceClose) return;
            e.Cancel = true;
            mainWindow.Hide();
        };

        // Reconnect is cancelled and handlers are removed before disconnecting, so this disconnect
        // does not reach OnWebSocketDisconnected and start a new loop. _forceClose is raised only
        // around Close and then reset, so the next main window hides again.
        _mainVm.SessionExpired += async () =>
        {
            CancelReconnect();
            UnsubscribeFromWebSocket();
            _services.Connection.StopHeartbeat();
            await _services.Connection.DisconnectAsync();
            await _services.SessionService.ClearSessionAsync();
            _mainVm.Dispose();
            _forceClose = true;
            mainWindow.Close();
            _forceClose = false;
            ShowLoginWindow("Session expired. Please sign in again.");
        };

        _mainVm.SignOutRequested += async () =>
        {
            CancelReconnect();
            UnsubscribeFromWebSocket();
            _services.Connection.StopHeartbeat();
            await _services.Connection.DisconnectAsync();
            await _services.SessionService.ClearSessionAsync();
            _mainVm.Dispose();
            _forceClose = true;
            mainWindow.Close();
            _forceClose = false;
            ShowLoginWindow();
        };

        // Whenever at least one mount exists, the watchdog is spawned with the volumes of all
        // current mounts; at zero mounts nothing is spawned.
        _mainVm.MountStateChanged += () =>
        {
            if (_services.Session.MountCount > 0)
                _services.Watchdog.Spawn(_services.Session.Mounts.Values.Select(m => m.Volume).ToList());
        };

        // The router receives callbacks for emergency lock, admin disk lock, disk refresh and
        // marking the socket as connected.
        _wsEventRouter = new GuiWsEventRouter(
            HandleEmergencyLockAsync,
            HandleAdminDiskLockedAsync,
            RefreshDisksOnUiThread,
            () =>
            {
                if (_mainVm is not null)
                    _mainVm.IsWebSocketConnected = true;
            },
            _logger);

        // These exact delegates are removed in UnsubscribeFromWebSocket; each main window adds a
        // new set after the previous set has been removed.
        _services.Connection.OnPong += OnPong;
        _services.Connection.OnEvent += _wsEventRouter.Route;
        _services.Connection.OnDisconnected += OnWebSocketDisconnected;

        _activeWindow = mainWindow;
        mainWindow.Show();
        _mainVm.ShowConsentIfNeeded();

        _ = StartMainViewModelAsync().FireAndForget(_logger, "MainViewModel startup");
    }

    private async Task StartMainViewModelAsync()
    {
        await _mainVm!.StartAsync();

        // If StartAsync leaves the socket disconnected, the reconnect loop is started here.
        if (!_services.Connection.IsConnected)
        {
            StartReconnect();
        }
    }

    /// <summary>
    /// Heartbeat fallback: when a pong reports disks as locked that are still mounted,
    /// runs an emergency lock so they are unmounted.
    /// </summary>
    private void OnPong(WsPongMessage pong)
    {
        var lockedMountedDiskIds = pong.GetLockedMountedDiskIds(_services.Session);
        if (lockedMountedDiskIds.Count == 0) return;

        _logger.LogWarning("Pong detected {Count} locked disk(s) still mounted — forcing unmount", lockedMountedDiskIds.Count);
        // A null event is passed because no server event triggered this lock.
        _ = HandleEmergencyLockAsync(null)
            .FireAndForget(_logger, "Pong fallback lock");
    }

    private void RefreshDisksOnUiThread()
    {
        // The load command's task is not awaited inside the posted action.
        Dispatcher.UIThread.Post(() => { _mainVm?.LoadDisksCommand.ExecuteAsync(null); });
    }

    private async Task HandleAdminDiskLockedAsync(WsEventMessage evt)
    {
        var diskId = evt.GetDiskId();
        if (diskId is not null)
            await VolumeCtx.LockDiskAndClearAsync(diskId);
        // The ack is sent even when the event carries no disk id and nothing was locked.
        await evt.SendAckIfPresentAsync(_services.Connection, "lock_ack", _logger);
        // The UI list update is posted to the UI thread because this handler may run on another
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (diskId is not null)
                _mainVm?.RemoveMountedDisk(diskId);
        });
    }

    private async Task HandleEmergencyLockAsync(WsEventMessage? evt)
    {
        await VolumeCtx.EmergencyLockAsync(_services.Connection, evt);
        Dispatcher.UIThread.Post(() => { _mainVm?.ClearMountedDisks(); });
    }

    private void OnWebSocketDisconnected(int code, string reason)
    {
        // Code 4401 does not start a reconnect; the auth expiry surfaces through the next API call
        // instead.
        if (code == 4401)
        {
            _logger.LogWarning("WebSocket closed: unauthorized (4401). Session will expire on next API call.");
            return;
        }

        _logger.LogWarning("WebSocket disconnected: {Code} {Reason}. Will reconnect.", code, reason);

        if (_mainVm is not null)
            _mainVm.IsWebSocketConnected = false;

        StartReconnect();
    }

    private void StartReconnect()
    {
        CancellationToken ct;

        // Under the lock, any previous loop's token is cancelled and replaced, so only the newest
        // loop keeps running, and no loop starts once shutdown has begun.
        lock (_reconnectLock)
        {
            if (Volatile.Read(ref _isShuttingDown) != 0) return;
            _reconnectCts?.Cancel();
            _reconnectCts?.Dispose();
            var newCts = new CancellationTokenSource();
            _reconnectCts = newCts;
            ct = newCts.Token;
        }

        _ = ReconnectAndUpdateStatusAsync(ct).FireAndForget(_logger, "GUI WebSocket reconnect");
    }

    private async Task ReconnectAndUpdateStatusAsync(CancellationToken ct)
    {
        await _services.Connection.ReconnectWithBackoffAsync(_services.Session, _logger, ReconnectMaxSeconds, ct)
            .ConfigureAwait(false);

        // The main view model can be null when no main window has been created.
        if (_mainVm is null) return;

        _mainVm.IsWebSocketConnected = _services.Connection.IsConnected;

        if (_services.Connection.IsConnected)
            RefreshDisksOnUiThread();
    }

    private async Task ShutdownAndExitAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        await ShutdownCleanup();
        // Shutdown runs on the UI thread; by then _isShuttingDown is 1, so ShutdownRequested lets
        // it through.
        Dispatcher.UIThread.Post(() => desktop.Shutdown());
    }

    private async Task ShutdownCleanup()
    {
        // Only the first caller runs cleanup; later callers return at once, even while the first
        // is still running.
        if (Interlocked.Exchange(ref _isShuttingDown, 1) != 0) return;
        _activationListenerCts?.Cancel();
        _activationListenerCts?.Dispose();

        CancelReconnect();
        UnsubscribeFromWebSocket();

        // Locking is capped at 30 seconds. If it throws, the heartbeat stop and connection
        // disposal are skipped, and the error is logged.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        try
        {
            await VolumeCtx.LockAllAndClearAsync(cts.Token);
            _services.Connection.StopHeartbeat();
            await _services.Connection.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Shutdown cleanup error");
        }

        // Disposal here runs whether or not the locking step succeeded.
        _mainVm?.Dispose();
        _services.Session.Dispose();
    }

    private void UnsubscribeFromWebSocket()
    {
        _services.Connection.OnPong -= OnPong;
        // The router exists only after a main window has been shown.
        if (_wsEventRouter is not null)
            _services.Connection.OnEvent -= _wsEventRouter.Route;
        _services.Connection.OnDisconnected -= OnWebSocketDisconnected;
    }

    private void CancelReconnect()
    {
        lock (_reconnectLock)
        {
            _reconnectCts?.Cancel();
            _reconnectCts?.Dispose();
            _reconnectCts = null;
        }
    }

    private void StartActivationListener()
    {
        _activationListenerCts = new CancellationTokenSource();
        var ct = _activationListenerCts.Token;

        _ = Task.Run(async () =>
        {
            // Each iteration creates a new pipe server, accepts one client and reads until that
            // client closes its end.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(
                        "VallaDor.Desktop.Activate", PipeDirection.In);

                    await server.WaitForConnectionAsync(ct);

                    using var reader = new StreamReader(server);
                    var msg = await reader.ReadToEndAsync(ct);

                    // Only the exact text SHOW activates the window; any other message is ignored.
                    if (msg == "SHOW")
                        Dispatcher.UIThread.Post(ActivateWindow);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Activation pipe error, retrying");
                }
            }
        }, ct);
    }

    private void ActivateWindow()
    {
        if (_activeWindow is null) return;

        // Show is needed because the main window may have been hidden by its Closing handler.
        _activeWindow.Show();

        if (_activeWindow.WindowState == WindowState.Minimized)
            _activeWindow.WindowState = WindowState.Normal;

        // Setting Topmost on and then off raises the window above others without leaving it pinned
        // on top.
        _activeWindow.Topmost = true;
        _activeWindow.Topmost = false;
        _activeWindow.Activate();
    }
}
