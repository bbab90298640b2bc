/*
 * Backs an About view. The version text is built once, from the entry assembly, at construction.
 * The crash-reporting toggle keeps no copy of its own and reads and writes the consent service
 * directly.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using VallaDor.Desktop.Core.Interfaces;

namespace VallaDor.Desktop.Gui.ViewModels;

public class AboutViewModel : ObservableObject
{
    private readonly ICrashReportingConsent _crashReportingConsent;

    public AboutViewModel(ICrashReportingConsent crashReportingConsent)
    {
        _crashReportingConsent = crashReportingConsent;
        Version = FormatVersion();
    }

    public string Version { get; }

    public bool IsCrashReportingEnabled
    {
        get => _crashReportingConsent.IsEnabled;
        set
        {
            if (value == _crashReportingConsent.IsEnabled) return;
            // The save is started but not awaited, and the getter reads the service again.
            _ = _crashReportingConsent.SetEnabledAsync(value);
            OnPropertyChanged(nameof(IsCrashReportingEnabled));
        }
    }

    private static string FormatVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        if (version is null) return "Version 1.0.0";
        return $"Version {version.Major}.{version.Minor}.{version.Build}";
    }
}
