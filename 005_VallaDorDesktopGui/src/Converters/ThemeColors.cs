/*
 * Holds hex color strings grouped by role (icon, foreground, background, border), each role with a
 * locked, mounted and default variant for the converters to choose between.
 */
namespace VallaDor.Desktop.Gui.Converters;

/// <summary>
/// Centralized theme color constants used by converters.
/// </summary>
internal static class ThemeColors
{
    /// <summary>
    /// Every value is in #RRGGBB form, with no alpha channel.
    /// </summary>
    public const string LockedIcon = "#EF4444";
    public const string MountedIcon = "#22C55E";
    public const string DefaultIcon = "#6B7280";

    public const string LockedFg = "#FCA5A5";
    public const string MountedFg = "#86EFAC";
    public const string DefaultFg = "#8B949E";

    public const string LockedBg = "#2D1215";
    public const string MountedBg = "#052E16";
    public const string DefaultBg = "#1C2333";

    public const string LockedBorder = "#6B2126";
    public const string MountedBorder = "#166534";
    public const string DefaultBorder = "#30363D";
}
