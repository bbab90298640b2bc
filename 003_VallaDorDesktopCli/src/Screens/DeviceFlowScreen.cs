/*
 * Signs the user in through the device authorization flow. RunAsync asks the API for a device
 * code, shows the user code and verification address, and tries to open the browser there. It then
 * hands the device code and interval to PollAsync. PollAsync polls for a token under a console
 * status spinner and reduces each reply to one of the PollResult records. RunAsync turns that
 * record into a returned token, a fresh code after expiry, or null.
 */
using VallaDor.Desktop.Core.Interfaces;
using Spectre.Console;

namespace VallaDor.Desktop.Cli.Screens;

public sealed class DeviceFlowScreen
{
    private readonly IApiClient _api;
    private readonly IBrowserLauncher _browser;

    public DeviceFlowScreen(IApiClient api, IBrowserLauncher browser)
    {
        _api = api;
        _browser = browser;
    }

    /// <summary>
    /// Returns the access token, or null when the code request throws, when authorization is denied
    /// or fails, or when polling is cancelled. Cancellation arrives as a Denied("Cancelled")
    /// result, so "Cancelled" is printed before null is returned.
    /// </summary>
    public async Task<string?> RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Core.Models.DeviceCodeResponse init;

            try
            {
                init = await _api.RequestDeviceCodeAsync(ct);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
                return null;
            }

            AnsiConsole.MarkupLine("[bold]Sign in to VallaDor[/]");
            AnsiConsole.MarkupLine($"  Opening browser...\n");
            AnsiConsole.MarkupLine($"  Code: [bold yellow]{Markup.Escape(init.UserCode)}[/]");
            AnsiConsole.MarkupLine($"  Visit: [link]{Markup.Escape(init.VerificationUriComplete ?? init.VerificationUri)}[/]\n");

            _browser.TryOpen(init.VerificationUriComplete ?? init.VerificationUri);

            var result = await PollAsync(init.DeviceCode, init.Interval, ct);

            switch (result)
            {
                case PollResult.Success(var token):
                    return token;

                // An expired code restarts the outer loop, which requests a new device code and
                // shows it again; nothing limits how many times this repeats.
                case PollResult.Expired:
                    AnsiConsole.MarkupLine("[yellow]Code expired. Requesting new code...[/]\n");
                    continue;

                case PollResult.Denied(var msg):
                    AnsiConsole.MarkupLine($"[red]{Markup.Escape(msg ?? "Authorization denied.")}[/]");
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// The three outcomes PollAsync reports; RunAsync's switch has a case for each one.
    /// </summary>
    private abstract record PollResult
    {
        public sealed record Success(string Token) : PollResult;
        public sealed record Expired : PollResult;
        public sealed record Denied(string? Message) : PollResult;
    }

    private async Task<PollResult> PollAsync(string deviceCode, int interval, CancellationToken ct)
    {
        var pollInterval = interval;

        return await AnsiConsole.Status()
            .StartAsync<PollResult>("Waiting for authorization...", async ctx =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // The wait comes before every poll, including the first, so no poll is sent
                    // sooner than the interval. A cancelled wait ends polling as "Cancelled".
                    try { await Task.Delay(TimeSpan.FromSeconds(pollInterval), ct); }
                    catch (OperationCanceledException) { break; }

                    Core.Models.DeviceTokenResponse response;

                    try
                    {
                        response = await _api.PollDeviceTokenAsync(deviceCode, ct);
                    }
                    catch
                    {
                        // Any failure of the poll call, including a cancellation it throws, is
                        // retried after the next wait at the unchanged interval; once ct is
                        // cancelled, the loop test or the delay ends polling.
                        ctx.Status("Connection error, retrying...");
                        continue;
                    }

                    if (response.AccessToken is not null)
                    {
                        AnsiConsole.MarkupLine("[green]Authorized![/]");
                        return new PollResult.Success(response.AccessToken);
                    }

                    // A reply without a token is routed by its error code. A null error falls to
                    // default and yields Denied(null), which RunAsync shows as "Authorization
                    // denied."
                    switch (response.Error)
                    {
                        case "slow_down":
                            // slow_down adds 5 seconds to every later wait, e.g. an interval of 5
                            // becomes 10, then 15 after a second slow_down.
                            pollInterval += 5;
                            break;

                        case "expired_token":
                            return new PollResult.Expired();

                        case "access_denied":
                            return new PollResult.Denied("Authorization denied.");

                        case "authorization_pending":
                            break;

                        default:
                            return new PollResult.Denied(response.ErrorDescription ?? response.Error);
                    }
                }

                return new PollResult.Denied("Cancelled");
            });
    }
}
