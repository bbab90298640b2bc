/*
 * Presents the main menu as an arrow-key selection list and returns the chosen MenuAction value.
 */
using Spectre.Console;

namespace VallaDor.Desktop.Cli.Screens;

public enum MenuAction
{
    Disks,
    CreateDisk,
    ViewStatus,
    SignOut,
    Exit,
}

public static class MainMenuScreen
{
    public static MenuAction Show()
    {
        // Choices appear in the order added; the converter maps each action to its display label
        // and falls back to the enum name for any value not listed.
        var prompt = new SelectionPrompt<MenuAction>()
            .Title("[bold]Main Menu[/]")
            .AddChoices(
                MenuAction.Disks,
                MenuAction.CreateDisk,
                MenuAction.ViewStatus,
                MenuAction.SignOut,
                MenuAction.Exit)
            .UseConverter(a => a switch
            {
                MenuAction.Disks => "Disks",
                MenuAction.CreateDisk => "Create New Disk",
                MenuAction.ViewStatus => "View Status",
                MenuAction.SignOut => "Sign Out",
                MenuAction.Exit => "Exit",
                _ => a.ToString(),
            });

        // Blocks until the user confirms a choice.
        return AnsiConsole.Prompt(prompt);
    }
}
