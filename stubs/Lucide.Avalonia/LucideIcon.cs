// STAND-IN for the Lucide.Avalonia icon package, which NuGet does not serve here: the icon
// control with the properties the GUI sets, and the icon kinds it names. It has no artwork, so
// every icon is a blank placeholder that takes its Size and draws nothing.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lucide.Avalonia;

public enum LucideIconKind
{
    CirclePause,
    CirclePlay,
    Ellipsis,
    HardDrive,
    KeyRound,
    Lock,
    LockKeyhole,
    LockOpen,
    ShieldAlert,
    ShieldCheck,
    Trash2,
}

public class LucideIcon : Control
{
    public static readonly StyledProperty<LucideIconKind> KindProperty =
        AvaloniaProperty.Register<LucideIcon, LucideIconKind>(nameof(Kind));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LucideIcon, double>(nameof(Size), 24);

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<LucideIcon, IBrush?>(nameof(Foreground));

    static LucideIcon() => AffectsMeasure<LucideIcon>(SizeProperty);

    public LucideIconKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);
}
