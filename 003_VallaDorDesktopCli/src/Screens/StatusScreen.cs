/*
 * Shows the connection state and the session's mounted disks, then waits for the user to choose
 * Back.
 */
using VallaDor.Desktop.Core.State;
using Spectre.Console;

namespace VallaDor.Desktop.Cli.Screens;

public static class StatusScreen
{
    public static void Show(AppSession session, bool isConnected)
    {
        var connectionStyle = isConnected ? "[green]Connected[/]" : "[red]Disconnected[/]";

        var lines = new List<string>
        {
            $"  Connection: {connectionStyle}",
        };

        var mounts = session.Mounts;
        if (mounts.Count > 0)
        {
            lines.Add($"  Mounted disks: [bold]{mounts.Count}[/]");
            foreach (var (_, mount) in mounts)
            {
                // Falls back to the volume when the disk name is null or empty.
                var name = string.IsNullOrEmpty(mount.DiskName) ? mount.Volume : mount.DiskName;
                // Escaped so brackets in names aren't read as markup.
                lines.Add($"    [green]●[/] {Markup.Escape(name)}");
            }
        }
        else
        {
            lines.Add("  Mounted disks: [grey]none[/]");
        }

        // A prompt with a single Back choice serves as a pause, and its result is discarded.
        AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[bold]Status[/]\n" + string.Join("\n", lines))
                .AddChoices("← Back"));
    }
}
