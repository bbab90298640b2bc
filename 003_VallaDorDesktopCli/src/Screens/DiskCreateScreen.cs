/*
 * Collects a disk name and a master password from the console. It rejects passwords shorter than 8
 * characters or scoring below 3, then asks for the password again. Only after that does it ask the
 * disk operation service to create the disk under a spinner. An empty answer at any prompt cancels
 * without a message, and both service failures and thrown errors are printed in red.
 */
using VallaDor.Desktop.Cli.Components;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Security;
using Spectre.Console;

namespace VallaDor.Desktop.Cli.Screens;

public sealed class DiskCreateScreen
{
    private readonly IDiskOperationService _diskOps;

    public DiskCreateScreen(IDiskOperationService diskOps)
    {
        _diskOps = diskOps;
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        AnsiConsole.MarkupLine("[bold]Create New Disk[/]");

        var name = AnsiConsole.Prompt(
            new TextPrompt<string>("Disk name [grey](empty to cancel)[/]:")
                .AllowEmpty());

        // A name of only spaces also cancels. The password checks below treat only a truly empty
        // string as cancel, so a password of spaces goes on to the length and strength checks.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var masterPassword = AnsiConsole.Prompt(
            new TextPrompt<string>("Master password [grey](empty to cancel)[/]:")
                .AllowEmpty()
                .Secret());

        if (string.IsNullOrEmpty(masterPassword))
        {
            return;
        }

        // The length check runs before scoring, so a 7-character password is rejected here
        // whatever its score.
        if (masterPassword.Length < 8)
        {
            AnsiConsole.MarkupLine("[red]Must be at least 8 characters.[/]");
            return;
        }

        var strength = PasswordStrength.Check(masterPassword);

        if (strength.Score < 3)
        {
            var feedback = string.Join("; ", strength.Feedback);
            AnsiConsole.MarkupLine($"[red]Password too weak ({PasswordStrength.ScoreLabel(strength.Score)}). {feedback}[/]");
            return;
        }

        AnsiConsole.MarkupLine($"  Password strength: [{PasswordStrength.ScoreColor(strength.Score)}]{PasswordStrength.ScoreLabel(strength.Score)}[/]");

        var confirm = AnsiConsole.Prompt(
            new TextPrompt<string>("Confirm master password [grey](empty to cancel)[/]:")
                .AllowEmpty()
                .Secret());

        if (string.IsNullOrEmpty(confirm))
        {
            return;
        }

        // The confirmation must match exactly; strings compare by ordinal value, so a change of
        // case or a trailing space counts as a mismatch.
        if (masterPassword != confirm)
        {
            AnsiConsole.MarkupLine("[red]Passwords do not match.[/]");
            return;
        }

        try
        {
            var result = await SpinnerHelper.RunAsync(
                "Creating disk...",
                () => _diskOps.CreateDiskAsync(name, masterPassword, ct));

            if (result.Success)
            {
                AnsiConsole.MarkupLine($"[green]Disk '{Markup.Escape(name)}' created and encrypted.[/]");
            }
            else
            {
                AnsiConsole.MarkupLine($"[red]{result.Error?.EscapeMarkup() ?? "Failed to create disk."}[/]");
            }
        }
        catch (Exception ex)
        {
            ex.HandleApiError(msg => AnsiConsole.MarkupLine($"[red]{msg.EscapeMarkup()}[/]"));
        }
    }
}
