using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lucide.Avalonia;

namespace VallaDor.Desktop.Gui.Converters;

/// <summary>
/// The disk badge's state from its inputs: values[0] is IsEncrypted (the disk is locked by an
/// administrator), values[1] whether it is mounted here. Locked wins over mounted.
/// </summary>
public abstract class DiskStatusConverterBase<T> : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var locked = values.Count > 0 && values[0] is true;
        var mounted = values.Count > 1 && values[1] is true;
        return locked ? Locked : mounted ? Mounted : Default;
    }

    protected abstract T Locked { get; }
    protected abstract T Mounted { get; }
    protected abstract T Default { get; }

    protected static IBrush Brush(string color) => new ImmutableSolidColorBrush(Color.Parse(color));
}

public sealed class DiskStatusBgConverter : DiskStatusConverterBase<IBrush>
{
    public static readonly DiskStatusBgConverter Instance = new();
    protected override IBrush Locked { get; } = Brush(ThemeColors.LockedBg);
    protected override IBrush Mounted { get; } = Brush(ThemeColors.MountedBg);
    protected override IBrush Default { get; } = Brush(ThemeColors.DefaultBg);
}

public sealed class DiskStatusBorderConverter : DiskStatusConverterBase<IBrush>
{
    public static readonly DiskStatusBorderConverter Instance = new();
    protected override IBrush Locked { get; } = Brush(ThemeColors.LockedBorder);
    protected override IBrush Mounted { get; } = Brush(ThemeColors.MountedBorder);
    protected override IBrush Default { get; } = Brush(ThemeColors.DefaultBorder);
}

public sealed class DiskLockIconColorConverter : DiskStatusConverterBase<IBrush>
{
    public static readonly DiskLockIconColorConverter Instance = new();
    protected override IBrush Locked { get; } = Brush(ThemeColors.LockedIcon);
    protected override IBrush Mounted { get; } = Brush(ThemeColors.MountedIcon);
    protected override IBrush Default { get; } = Brush(ThemeColors.DefaultIcon);
}

public sealed class DiskLockIconKindConverter : DiskStatusConverterBase<LucideIconKind>
{
    public static readonly DiskLockIconKindConverter Instance = new();
    protected override LucideIconKind Locked => LucideIconKind.Lock;
    protected override LucideIconKind Mounted => LucideIconKind.LockOpen;
    protected override LucideIconKind Default => LucideIconKind.HardDrive;
}
