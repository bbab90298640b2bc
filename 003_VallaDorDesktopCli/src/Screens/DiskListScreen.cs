/*
 * Lets the user browse their disks and act on one. Each time round its loop, RunAsync loads the
 * disk list from the API and labels each disk with its state from the session's mounts. Once a
 * disk is picked, HandleDiskActionAsync offers only the actions that state allows and dispatches
 * to UnlockAsync, UnmountAsync or DeleteAsync. After any action the loop reloads the list, so the
 * labels reflect the change. Choosing Back, finding no disks, or a failed load ends the screen.
 */
using VallaDor.Desktop.Cli.Components;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;
using Spectre.Console;

namespace VallaDor.Desktop.Cli.Screens;

public sealed class DiskListScreen
{
    private readonly IApiClient _api;
    private readonly IDiskOperationService _diskOps;
    private readonly IFileManagerService _fileManager;
    private readonly AppSession _session;

    /// <summary>
    /// Disk labels always end with a status suffix from FormatChoice, so no disk label can equal
    /// this one.
    /// </summary>
    private const string BackLabel = "← Back";
    private const string CancelLabel = "Cancel";

    public DiskListScreen(
        IApiClient api,
        IDiskOperationService diskOps,
        IFileManagerService fileManager,
        AppSession session)
    {
        _api = api;
        _diskOps = diskOps;
        _fileManager = fileManager;
        _session = session;
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        while (!ct.IsCancellationRequested)
        {
            IReadOnlyList<DiskInfo> disks;

            try
            {
                disks = await SpinnerHelper.RunAsync(
                    "Loading disks...",
                    () => _api.GetDisksAsync(ct));
            }
            catch (Exception ex)
            {
                ex.HandleApiError(msg => AnsiConsole.MarkupLine($"[red]{msg.EscapeMarkup()}[/]"));
                // Breaking ends the screen after a failed load; continuing would reload at once
                // with no wait.
                break;
            }

            if (disks.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No disks found. Create one first.[/]");
                return;
            }

            // The mounts are read once per pass and passed to both the labels and the action menu,
            // so the two agree on whether the disk is mounted.
            var mounts = _session.Mounts;
            var choices = disks
                .Select(d => FormatChoice(d, mounts))
                .Append(BackLabel)
                .ToList();

            var selected = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("[bold]Disks[/]")
                    .AddChoices(choices));

            if (selected == BackLabel)
            {
                return;
            }

            // Labels carry a status suffix and the escaped name, so the name is cut back out and
            // compared escaped.
            var diskName = ParseDiskName(selected);
            // Two disks whose names are equal both resolve to the first one in the list.
            var disk = disks.First(d => Markup.Escape(d.Name) == diskName);

            try
            {
                // Errors from an action are shown and the loop carries on, so the user returns to
                // a freshly loaded list.
                await HandleDiskActionAsync(disk, mounts, ct);
            }
            catch (Exception ex)
            {
                ex.HandleApiError(msg => AnsiConsole.MarkupLine($"[red]{msg.EscapeMarkup()}[/]"));
            }
        }
    }

    /// <summary>
    /// Mounted disks offer Unmount, and unmounted disks that are not locked offer Unlock. Locked
    /// disks that are not mounted offer only Delete and Cancel. Cancel, or any unmatched choice,
    /// leaves the switch without acting.
    /// </summary>
    private async Task HandleDiskActionAsync(
        DiskInfo disk,
        IReadOnlyDictionary<string, MountEntry> mounts,
        CancellationToken ct)
    {
        var isMounted = mounts.ContainsKey(disk.Id);
        var actions = new List<string>();

        if (isMounted)
        {
            actions.Add("Unmount");
        }
        else if (!disk.IsLocked)
        {
            actions.Add("Unlock");
        }

        actions.Add("[red]Delete[/]");
        actions.Add(CancelLabel);

        var action = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title($"[bold]{Markup.Escape(disk.Name)}[/]")
                .AddChoices(actions));

        switch (action)
        {
            case "Unlock":
                await UnlockAsync(disk, ct);
                break;
            case "Unmount":
                await UnmountAsync(disk, ct);
                break;
            // The Delete label carries markup, and the prompt returns the label as given, so it is
            // matched by its text rather than compared whole.
            case not null when action.Contains("Delete", StringComparison.Ordinal):
                await DeleteAsync(disk, ct);
                break;
        }
    }

    private async Task UnlockAsync(DiskInfo disk, CancellationToken ct)
    {
        var password = AnsiConsole.Prompt(
            new TextPrompt<string>("Disk password [grey](empty to cancel)[/]:")
                .AllowEmpty()
                .Secret());

        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        var result = await SpinnerHelper.RunAsync(
            "Unlocking...",
            () => _diskOps.UnlockDiskAsync(disk.Id, password, disk.Name, ct));

        if (result.Success)
        {
            AnsiConsole.MarkupLine($"[green]{Markup.Escape(disk.Name)} mounted.[/]");
            // On success the result's value, when present, is handed to the file manager to
            // reveal.
            if (result.Value is not null)
            {
                _fileManager.TryReveal(result.Value);
            }
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]{result.Error?.EscapeMarkup() ?? "Failed to unlock."}[/]");
        }
    }

    private async Task UnmountAsync(DiskInfo disk, CancellationToken ct)
    {
        // The confirmation defaults to no, so pressing Enter leaves the disk mounted.
        if (!AnsiConsole.Confirm($"Unmount [bold]{Markup.Escape(disk.Name)}[/]?", false))
        {
            return;
        }

        // Unmounting goes through the service's lock call.
        var result = await SpinnerHelper.RunAsync(
            "Unmounting...",
            () => _diskOps.LockDiskAsync(disk.Id, ct));

        AnsiConsole.MarkupLine(result.Success
            ? $"[green]{Markup.Escape(disk.Name)} unmounted.[/]"
            : $"[red]{result.Error?.EscapeMarkup() ?? "Failed to unmount."}[/]");
    }

    /// <summary>
    /// Deletion takes one of two paths, chosen by whether the profile reports two-factor sign-in.
    /// With it, the account password and a trimmed 2FA code are sent in one call. Without it, the
    /// first call sends no code, and if the reply message is "email_sent", a second call confirms
    /// with the emailed code. Any other successful reply is reported as deleted at once. Answering
    /// no, or leaving a prompt empty, stops before or between calls.
    /// </summary>
    private async Task DeleteAsync(DiskInfo disk, CancellationToken ct)
    {
        AnsiConsole.MarkupLine($"[red bold]This will permanently delete '{Markup.Escape(disk.Name)}' and all its data.[/]");

        if (!AnsiConsole.Confirm("Are you sure?", false))
        {
            return;
        }

        var accountPassword = AnsiConsole.Prompt(
            new TextPrompt<string>("Account password [grey](empty to cancel)[/]:")
                .AllowEmpty()
                .Secret());

        if (string.IsNullOrEmpty(accountPassword))
        {
            return;
        }

        var twoFactorEnabled = false;

        try
        {
            var profile = await _api.GetProfileAsync(ct);
            twoFactorEnabled = profile.TwoFactorEnabled;
        }
        catch
        {
            // Assume no 2FA if we can't fetch profile
        }

        if (twoFactorEnabled)
        {
            var totpCode = AnsiConsole.Prompt(
                new TextPrompt<string>("2FA code [grey](empty to cancel)[/]:")
                    .AllowEmpty());

            if (string.IsNullOrEmpty(totpCode))
            {
                return;
            }

            var result = await SpinnerHelper.RunAsync(
                "Deleting disk...",
                () => _diskOps.DeleteDiskAsync(disk.Id, accountPassword, totpCode.Trim(), ct));

            AnsiConsole.MarkupLine(result.Success
                ? $"[green]Disk '{Markup.Escape(disk.Name)}' deleted.[/]"
                : $"[red]{result.Error?.EscapeMarkup() ?? "Failed to delete disk."}[/]");
        }
        else
        {
            var initResult = await SpinnerHelper.RunAsync(
                "Requesting deletion...",
                () => _diskOps.DeleteDiskAsync(disk.Id, accountPassword, null, ct));

            if (!initResult.Success)
            {
                AnsiConsole.MarkupLine($"[red]{initResult.Error?.EscapeMarkup() ?? "Failed to delete disk."}[/]");
                return;
            }

            // The second step runs only when the server answers "email_sent"; the account password
            // is sent again with the trimmed code.
            if (initResult.Message == "email_sent")
            {
                AnsiConsole.MarkupLine("[green]A confirmation code has been sent to your email.[/]");

                var code = AnsiConsole.Prompt(
                    new TextPrompt<string>("Confirmation code [grey](empty to cancel)[/]:")
                        .AllowEmpty());

                if (string.IsNullOrEmpty(code))
                {
                    return;
                }

                var confirmResult = await SpinnerHelper.RunAsync(
                    "Confirming deletion...",
                    () => _diskOps.ConfirmDeleteDiskAsync(disk.Id, accountPassword, code.Trim(), ct));

                AnsiConsole.MarkupLine(confirmResult.Success
                    ? $"[green]Disk '{Markup.Escape(disk.Name)}' deleted.[/]"
                    : $"[red]{confirmResult.Error?.EscapeMarkup() ?? "Failed to delete disk."}[/]");
            }
            else
            {
                AnsiConsole.MarkupLine($"[green]Disk '{Markup.Escape(disk.Name)}' deleted.[/]");
            }
        }
    }

    /// <summary>
    /// Mounted takes precedence over locked. The name is escaped, as the label is markup. The two
    /// spaces before "[" are the marker ParseDiskName splits on.
    /// </summary>
    private static string FormatChoice(DiskInfo disk, IReadOnlyDictionary<string, MountEntry> mounts)
    {
        // Escaping doubles brackets in the name, e.g. "a[b]" becomes "a[[b]]". That escaped form
        // is what ParseDiskName returns and what RunAsync compares against.
        var name = Markup.Escape(disk.Name);
        if (mounts.ContainsKey(disk.Id))
        {
            return $"{name}  [green]● Mounted[/]";
        }

        return disk.IsLocked ? $"{name}  [red]● Locked[/]" : $"{name}  [grey]○ Not mounted[/]";
    }

    /// <summary>
    /// Cuts the label at the last two-space bracket, e.g. "Work  [green]● Mounted[/]" → "Work", so
    /// a name holding one keeps it. A label without the marker is returned whole.
    /// </summary>
    private static string ParseDiskName(string choice)
    {
        var markupStart = choice.LastIndexOf("  [", StringComparison.Ordinal);
        return markupStart >= 0 ? choice[..markupStart] : choice;
    }
}
