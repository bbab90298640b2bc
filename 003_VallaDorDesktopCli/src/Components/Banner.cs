/*
 * Draws the app title as large blue figlet text, then a grey tagline and a blank line.
 */
using Spectre.Console;

namespace VallaDor.Desktop.Cli.Components;

public static class Banner
{
    public static void Show()
    {
        AnsiConsole.Write(
            new FigletText("VallaDor")
                .Color(Color.Blue));
        AnsiConsole.MarkupLine("[grey]Secure disk encryption management[/]");
        AnsiConsole.WriteLine();
    }
}
