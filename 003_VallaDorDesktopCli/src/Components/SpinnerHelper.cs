/*
 * Shows an animated blue dots spinner with a message while an async action runs, then returns the
 * action's result or simply completes.
 */
using Spectre.Console;

namespace VallaDor.Desktop.Cli.Components;

public static class SpinnerHelper
{
    public static async Task<T> RunAsync<T>(string message, Func<Task<T>> action)
    {
        return await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .StartAsync(message, async ctx =>
            {
                // The spinner stays on screen until this await ends; an exception from the action
                // propagates to the caller.
                return await action();
            });
    }

    public static async Task RunAsync(string message, Func<Task> action)
    {
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .StartAsync(message, async ctx =>
            {
                await action();
            });
    }
}
