/*
 * Runs a device-authorization sign-in. StartFlowAsync requests a device code, shows it, opens the
 * browser, then polls for a token until success, denial or expiry, and asks for a fresh code after
 * each expiry. PollForTokenAsync turns each poll response into a private PollResult.
 * OnAuthenticated saves the token and registers the device before raising LoginSucceeded. One
 * CancellationTokenSource, cancelled in Dispose, stops both loops.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Gui.ViewModels;

public partial class DeviceFlowViewModel : ObservableObject, IDisposable
{
    private readonly IApiClient _api;
    private readonly ISessionService _sessionService;
    private readonly IBrowserLauncher _browser;
    private readonly AppSession _session;
    /// <summary>
    /// Cancelled only in Dispose, so its token ends any flow still running.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    [ObservableProperty] private string _userCode = "";
    [ObservableProperty] private string _verificationUri = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showAccessDenied;
    /// <summary>
    /// Starts true so the user can begin, and is hidden while a flow runs.
    /// </summary>
    [ObservableProperty] private bool _showSignInButton = true;

    public event Action? LoginSucceeded;

    public DeviceFlowViewModel(
        IApiClient api,
        ISessionService sessionService,
        IBrowserLauncher browser,
        AppSession session)
    {
        _api = api;
        _sessionService = sessionService;
        _browser = browser;
        _session = session;
    }

    [RelayCommand]
    private async Task StartFlowAsync()
    {
        ErrorMessage = "";
        ShowAccessDenied = false;
        ShowSignInButton = false;
        IsBusy = true;
        var ct = _cts.Token;
        try
        {
            // Repeats only after an expiry: success and denial break out, and errors leave through
            // the catches below.
            while (!ct.IsCancellationRequested)
            {
                var device = await _api.RequestDeviceCodeAsync(ct);
                UserCode = device.UserCode;
                VerificationUri = device.VerificationUri;
                // Prefers the complete URI when one is supplied, otherwise the plain one.
                _browser.TryOpen(device.VerificationUriComplete ?? device.VerificationUri);

                var pollResult = await PollForTokenAsync(device.DeviceCode, device.Interval, device.ExpiresIn, ct);
                if (pollResult is PollResult.Success s)
                {
                    await OnAuthenticated(s.Token);
                    break;
                }

                if (pollResult is PollResult.Denied)
                {
                    ShowAccessDenied = true;
                    ErrorMessage = "Access denied. The authorization request was rejected.";
                    break;
                }

                if (pollResult is PollResult.Expired)
                    ErrorMessage = "Code expired. Requesting a new code...";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ErrorMessage = "Connection error: " + ex.Message; }
        finally
        {
            // After a denial the sign-in button stays hidden. Every other outcome, including
            // cancellation and connection errors, shows it again.
            IsBusy = false;
            if (!ShowAccessDenied)
                ShowSignInButton = true;
        }
    }

    [RelayCommand]
    private void OpenBrowser()
    {
        if (!string.IsNullOrEmpty(VerificationUri))
            _browser.TryOpen(VerificationUri);
    }

    private async Task<PollResult> PollForTokenAsync(string deviceCode, int intervalSeconds, int expiresInSeconds, CancellationToken ct)
    {
        var interval = TimeSpan.FromSeconds(intervalSeconds);
        var expiresAt = DateTime.UtcNow.AddSeconds(expiresInSeconds);
        while (!ct.IsCancellationRequested && DateTime.UtcNow < expiresAt)
        {
            // Waits before every poll, including the first.
            await Task.Delay(interval, ct);
            try
            {
                var response = await _api.PollDeviceTokenAsync(deviceCode, ct);
                if (response.Error is null && response.AccessToken is not null)
                    return new PollResult.Success(response.AccessToken);
                // An unrecognised error string, or a null error with no token, matches no case and
                // is polled again while time remains.
                switch (response.Error)
                {
                    case "authorization_pending": continue;
                    // Adds 5 seconds to every later wait: a 5 s interval becomes 10 s, then 15 s
                    // after a second slow_down.
                    case "slow_down": interval += TimeSpan.FromSeconds(5); continue;
                    case "expired_token": return new PollResult.Expired();
                    case "access_denied": return new PollResult.Denied();
                }
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // Any other exception from a poll is ignored, and polling resumes after the next
                // delay.
                continue;
            }
        }

        // The loop exits on cancellation, which throws to the caller's cancellation handler, or
        // once the code has expired.
        ct.ThrowIfCancellationRequested();
        return new PollResult.Expired();
    }

    private async Task OnAuthenticated(string token)
    {
        // The token is saved before registration is tried; a false result stops here without
        // raising LoginSucceeded.
        await _sessionService.SaveTokenAsync(token);
        var registered = await _sessionService.RegisterDeviceAsync();
        if (!registered)
        {
            ErrorMessage = "Device already registered on another account.";
            return;
        }
        LoginSucceeded?.Invoke();
    }

    public void Dispose()
    {
        // Cancels before disposing so a running flow sees cancellation, which StartFlowAsync
        // swallows.
        _cts.Cancel();
        _cts.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Expired covers both the server's expired_token and running out of local time.
    /// </summary>
    private abstract record PollResult
    {
        public sealed record Success(string Token) : PollResult;
        public sealed record Expired : PollResult;
        public sealed record Denied : PollResult;
    }
}
