/*
 * Bundles fourteen core services and state objects into one object that GUI code can receive
 * instead of each dependency separately. The constructor stores each argument unchanged in a
 * matching get-only property, so every reference stays fixed for the facade's lifetime. No
 * argument is checked, so a null passed in is returned as null later.
 */
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Gui;

/// <summary>
/// Facade exposing core services to the GUI, grouped into focused services.
/// </summary>
public sealed class GuiServiceFacade
{
    /// <summary>
    /// Every argument is required, since this constructor has no optional parameters.
    /// </summary>
    public GuiServiceFacade(
        AppSession session,
        IApiClient api,
        VolumeContext volumeCtx,
        IDiskDiscoveryService discovery,
        IConnectionManager connection,
        IDiskOperationService diskOps,
        IIdentityService identity,
        ISessionService sessionService,
        IWatchdogService watchdog,
        ILoggerFactory logFactory,
        IBrowserLauncher browser,
        IFileManagerService fileManager,
        ICrashReportingConsent crashReportingConsent,
        IUpdateService updateService)
    {
        Session = session;
        Api = api;
        VolumeCtx = volumeCtx;
        Discovery = discovery;
        Connection = connection;
        DiskOps = diskOps;
        Identity = identity;
        SessionService = sessionService;
        Watchdog = watchdog;
        LogFactory = logFactory;
        Browser = browser;
        FileManager = fileManager;
        CrashReportingConsent = crashReportingConsent;
        UpdateService = updateService;
    }

    /// <summary>
    /// With no setters, a facade cannot be repointed at another service; swapping one means
    /// constructing a new facade.
    /// </summary>
    public AppSession Session { get; }
    public IApiClient Api { get; }
    public VolumeContext VolumeCtx { get; }
    public IDiskDiscoveryService Discovery { get; }
    public IConnectionManager Connection { get; }
    public IDiskOperationService DiskOps { get; }
    public IIdentityService Identity { get; }
    public ISessionService SessionService { get; }
    public IWatchdogService Watchdog { get; }
    public ILoggerFactory LogFactory { get; }
    public IBrowserLauncher Browser { get; }
    public IFileManagerService FileManager { get; }
    public ICrashReportingConsent CrashReportingConsent { get; }
    public IUpdateService UpdateService { get; }
}
