/*
 * Stores a service provider statically, then starts the Avalonia app with the classic desktop
 * lifetime and no command-line arguments.
 */
using System;
using Avalonia;

namespace VallaDor.Desktop.Gui;

public static class GuiApp
{
    private static IServiceProvider? _services;

    internal static IServiceProvider Services
    {
        // Throws until Run has assigned a provider, so Run must come first.
        get => _services ?? throw new InvalidOperationException("GuiApp.Services accessed before Run()");
        private set => _services = value;
    }

    public static void Run(IServiceProvider services)
    {
        Services = services;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(Array.Empty<string>());
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
