/*
 * Builds the card shown for one disk: a rounded border holding a header row with actions, a status
 * icon with the disk name, and a banner for the managed encryption mode. The card's DataContext is
 * a DiskItemViewModel, read through getter-only property descriptors. Commands and the
 * LockedDiskIds set come from a MainViewModel, reached either through the nearest ItemsControl
 * ancestor's DataContext or through the element named RootWindow in the name scope. Converters
 * over the item's state and LockedDiskIds decide which buttons, menu entries and banner show, and
 * how the icon tile looks. Every command receives the item itself as its parameter, so the
 * MainViewModel handlers act on the disk whose card was clicked.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VallaDor.Desktop.Gui.Converters;
using VallaDor.Desktop.Gui.ViewModels;
using Lucide.Avalonia;

namespace VallaDor.Desktop.Gui.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    private partial class XamlClosure_2
    {
        /// <summary>
        /// Creates the whole control tree for one card and returns its root Border as object.
        /// Nothing is cached, so each call yields fresh controls, brushes and bindings, and no two
        /// cards share an instance.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider)
        {
            // The as-cast yields null when the provider has no INameScope service; only
            // WindowViewModelPath reads this value, for its RootWindow lookup.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            // Wraps a typed getter as an untyped property descriptor whose setter is null, so
            // every path built from it can only read the view model and never write back to it.
            static IPropertyInfo Clr<TOwner, TValue>(string name, Func<TOwner, TValue> getter) =>
                new ClrPropertyInfo(name, o => getter((TOwner)o), null, typeof(TValue));

            // Alpha is fixed at 255 and opacity at 1, so every brush from here is fully opaque;
            // for example Brush(22, 27, 34) is that RGB colour with no transparency.
            static IBrush Brush(byte r, byte g, byte b) =>
                new ImmutableSolidColorBrush(new Avalonia.Media.Color(255, r, g, b), 1);

            // A binding with only a path and no converter, used wherever the raw property value is
            // assigned straight to a control property.
            static CompiledBinding BindTo(CompiledBindingPath path) => new CompiledBinding { Path = path };

            // Reads one property off the card's own DataContext through the INotifyPropertyChanged
            // accessor, so the target updates when the item raises a change for that property
            // name.
            static CompiledBindingPath ItemPath(IPropertyInfo property) =>
                new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();

            // Climbs to the nearest ItemsControl ancestor, takes its DataContext and casts it to
            // MainViewModel before reading any properties. The binding resolves only while the
            // card sits inside such an ItemsControl whose DataContext is a MainViewModel.
            static CompiledBindingPath ItemsViewModelPath(params IPropertyInfo[] properties)
            {
                // Ancestor level 0 selects the first ItemsControl found going up, not an outer
                // one.
                var builder = new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainViewModel>();
                // Properties are chained in order, so passing A then B reads vm.A.B; passing none
                // leaves the path ending at the MainViewModel itself.
                foreach (var property in properties)
                {
                    // Each Property call returns the builder to continue from, so the result must
                    // be reassigned or the step is lost.
                    builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                return builder.Build();
            }

            // Not static because it captures nameScope. It finds the element named RootWindow in
            // that scope and reads the MainViewModel from its DataContext, so it does not depend
            // on the card's position under an ItemsControl. The settings menu items use this path,
            // while the Mount, Unmount and banner buttons use the ancestor path.
            CompiledBindingPath WindowViewModelPath(IPropertyInfo property) =>
                new CompiledBindingPathBuilder()
                    .ElementName(nameScope, "RootWindow")
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainViewModel>()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();

            // An empty path binds to the DataContext itself; used as CommandParameter so each
            // command gets the DiskItemViewModel of this card.
            static CompiledBinding CurrentItem() => BindTo(new CompiledBindingPathBuilder().Build());

            // Feeds CurrentEncryptionMode through StringEqualsConverter with the given mode string
            // as parameter. The result drives IsVisible: "zero_knowledge" is used for three menu
            // entries, and "managed" is used for the Upgrade entry and the banner.
            static CompiledBinding EncryptionModeIs(string mode) => new CompiledBinding
            {
                Path = ItemPath(Clr("CurrentEncryptionMode", (DiskItemViewModel item) => item.CurrentEncryptionMode)),
                Converter = StringEqualsConverter.Instance,
                ConverterParameter = mode
            };

            // The converter receives its values in the order listed, Status first and then
            // LockedDiskIds, so reordering the two bindings changes what the converter sees. The
            // LockedDiskIds half comes through the ItemsControl ancestor, so it shares that path's
            // precondition.
            static MultiBinding StatusLockedBinding(IMultiValueConverter converter) => new MultiBinding
            {
                Converter = converter,
                Bindings =
                {
                    BindTo(ItemPath(Clr("Status", (DiskItemViewModel item) => item.Status))),
                    BindTo(ItemsViewModelPath(Clr("LockedDiskIds", (MainViewModel vm) => vm.LockedDiskIds)))
                }
            };

            // Nests StatusLockedBinding inside a second MultiBinding. The outer converter gets two
            // values: IsEncrypted, then whatever ContainsConverter makes of Status and
            // LockedDiskIds. All four icon-tile properties use this same input shape and differ
            // only in converter.
            static MultiBinding DiskStateBinding(IMultiValueConverter converter) => new MultiBinding
            {
                Converter = converter,
                Bindings =
                {
                    BindTo(ItemPath(Clr("IsEncrypted", (DiskItemViewModel item) => item.IsEncrypted))),
                    StatusLockedBinding(ContainsConverter.Instance)
                }
            };

            // Fixes the menu icon size at 14 so every settings entry lines up; only the glyph and
            // colour vary.
            static LucideIcon MenuIcon(LucideIconKind kind, IBrush foreground) => new LucideIcon
            {
                Kind = kind,
                Size = 14,
                Foreground = foreground
            };

            // The root Border gives the card its rounded frame and an 8-unit bottom margin, which
            // spaces consecutive cards apart in a list.
            var r = new Border
            {
                Background = Brush(22, 27, 34),
                BorderBrush = Brush(48, 54, 61),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new StackPanel
                {
                    Spacing = 0,
                    Children =
                    {
                        new DockPanel
                        {
                            // Order matters here: the right-docked action panel must come before
                            // the icon-and-name panel, because the DockPanel lets its last child
                            // fill whatever width remains.
                            Children =
                            {
                                new StackPanel
                                {
                                    // Set through the attached-property indexer, because Dock is
                                    // defined on DockPanel rather than on StackPanel.
                                    [DockPanel.DockProperty] = Dock.Right,
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(12, 0, 0, 0),
                                    Children =
                                    {
                                        new Button
                                        {
                                            // The settings button shows only an ellipsis glyph and
                                            // opens a MenuFlyout anchored to its bottom-right
                                            // edge. Separator and Delete Disk have no IsVisible
                                            // binding, so they show whatever the encryption mode
                                            // is.
                                            Classes = { "sd-icon-btn" },
                                            [ToolTip.TipProperty] = "Disk settings",
                                            Width = 32,
                                            Height = 32,
                                            Padding = new Thickness(0),
                                            Flyout = new MenuFlyout
                                            {
                                                Placement = PlacementMode.BottomEdgeAlignedRight,
                                                FlyoutPresenterClasses = { "sd-dark" },
                                                Items =
                                                {
                                                    new MenuItem
                                                    {
                                                        // This entry and the next two all use the same
                                                        // "zero_knowledge" visibility test, so they appear
                                                        // and disappear together as CurrentEncryptionMode
                                                        // changes.
                                                        Header = "Change Password",
                                                        [!Visual.IsVisibleProperty] = EncryptionModeIs("zero_knowledge"),
                                                        [!MenuItem.CommandProperty] = BindTo(WindowViewModelPath(Clr("ChangePasswordRequested", (MainViewModel vm) => vm.ChangePasswordRequested))),
                                                        [!MenuItem.CommandParameterProperty] = CurrentItem(),
                                                        Icon = MenuIcon(LucideIconKind.LockKeyhole, Brush(139, 148, 158))
                                                    },
                                                    new MenuItem
                                                    {
                                                        Header = "Rotate Recovery Key",
                                                        [!Visual.IsVisibleProperty] = EncryptionModeIs("zero_knowledge"),
                                                        [!MenuItem.CommandProperty] = BindTo(WindowViewModelPath(Clr("RotateRecoveryKeyRequested", (MainViewModel vm) => vm.RotateRecoveryKeyRequested))),
                                                        [!MenuItem.CommandParameterProperty] = CurrentItem(),
                                                        Icon = MenuIcon(LucideIconKind.KeyRound, Brush(139, 148, 158))
                                                    },
                                                    new MenuItem
                                                    {
                                                        Header = "Recover with Recovery Key",
                                                        [!Visual.IsVisibleProperty] = EncryptionModeIs("zero_knowledge"),
                                                        [!MenuItem.CommandProperty] = BindTo(WindowViewModelPath(Clr("RecoverWithRecoveryKeyRequested", (MainViewModel vm) => vm.RecoverWithRecoveryKeyRequested))),
                                                        [!MenuItem.CommandParameterProperty] = CurrentItem(),
                                                        Icon = MenuIcon(LucideIconKind.ShieldCheck, Brush(139, 148, 158))
                                                    },
                                                    new MenuItem
                                                    {
                                                        Header = "Upgrade Encryption",
                                                        Foreground = Brush(96, 165, 250),
                                                        [!Visual.IsVisibleProperty] = EncryptionModeIs("managed"),
                                                        [!MenuItem.CommandProperty] = BindTo(WindowViewModelPath(Clr("UpgradeEncryptionRequested", (MainViewModel vm) => vm.UpgradeEncryptionRequested))),
                                                        [!MenuItem.CommandParameterProperty] = CurrentItem(),
                                                        Icon = MenuIcon(LucideIconKind.ShieldCheck, Brush(96, 165, 250))
                                                    },
                                                    new Separator(),
                                                    new MenuItem
                                                    {
                                                        Header = "Delete Disk",
                                                        Foreground = Brush(248, 113, 113),
                                                        [!MenuItem.CommandProperty] = BindTo(WindowViewModelPath(Clr("DeleteDiskRequested", (MainViewModel vm) => vm.DeleteDiskRequested))),
                                                        [!MenuItem.CommandParameterProperty] = CurrentItem(),
                                                        Icon = MenuIcon(LucideIconKind.Trash2, Brush(248, 113, 113))
                                                    }
                                                }
                                            },
                                            Content = new LucideIcon
                                            {
                                                Kind = LucideIconKind.Ellipsis,
                                                Foreground = Brush(107, 114, 128),
                                                Size = 14
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            [!Visual.IsVisibleProperty] = BindTo(new CompiledBindingPathBuilder()
                                                .Not()
                                                .Property(Clr("IsEncrypted", (DiskItemViewModel item) => item.IsEncrypted), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build()),
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // The row around this button is shown only while
                                                    // IsEncrypted is false, so Mount and Unmount are
                                                    // both hidden for an encrypted disk. The parameter is
                                                    // the whole item.
                                                    Classes = { "sd-primary" },
                                                    Padding = new Thickness(14, 8, 14, 8),
                                                    FontSize = 12,
                                                    [!Button.CommandProperty] = BindTo(ItemsViewModelPath(
                                                        Clr("MountDiskRequested", (MainViewModel vm) => vm.MountDiskRequested))),
                                                    [!Button.CommandParameterProperty] = CurrentItem(),
                                                    [!Visual.IsVisibleProperty] = StatusLockedBinding(NotContainsConverter.Instance),
                                                    Content = new StackPanel
                                                    {
                                                        Orientation = Orientation.Horizontal,
                                                        Spacing = 6,
                                                        Children =
                                                        {
                                                            new LucideIcon
                                                            {
                                                                // uint.MaxValue is 0xFFFFFFFF, which as an ARGB
                                                                // value is alpha 255 and red, green and blue 255, so
                                                                // the icon and label draw in opaque white.
                                                                Kind = LucideIconKind.CirclePlay,
                                                                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                                                                Size = 13,
                                                                VerticalAlignment = VerticalAlignment.Center
                                                            },
                                                            new TextBlock
                                                            {
                                                                Text = "Mount",
                                                                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                                                                FontWeight = FontWeight.SemiBold,
                                                                VerticalAlignment = VerticalAlignment.Center
                                                            }
                                                        }
                                                    }
                                                },
                                                new Button
                                                {
                                                    Classes = { "sd-danger" },
                                                    Padding = new Thickness(14, 8, 14, 8),
                                                    FontSize = 12,
                                                    [!Button.CommandProperty] = BindTo(ItemsViewModelPath(
                                                        Clr("UnmountDiskRequested", (MainViewModel vm) => vm.UnmountDiskRequested))),
                                                    [!Button.CommandParameterProperty] = CurrentItem(),
                                                    [!Visual.IsVisibleProperty] = StatusLockedBinding(ContainsConverter.Instance),
                                                    Content = new StackPanel
                                                    {
                                                        Orientation = Orientation.Horizontal,
                                                        Spacing = 6,
                                                        Children =
                                                        {
                                                            new LucideIcon
                                                            {
                                                                // Unmount is fed the same Status and LockedDiskIds
                                                                // inputs as Mount, with ContainsConverter in place
                                                                // of NotContainsConverter; only that converter
                                                                // choice decides which of the two buttons shows.
                                                                Kind = LucideIconKind.CirclePause,
                                                                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                                                                Size = 13,
                                                                VerticalAlignment = VerticalAlignment.Center
                                                            },
                                                            new TextBlock
                                                            {
                                                                Text = "Unmount",
                                                                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                                                                FontWeight = FontWeight.SemiBold,
                                                                VerticalAlignment = VerticalAlignment.Center
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 12,
                                    Children =
                                    {
                                        new Border
                                        {
                                            // A fixed 40 by 40 tile whose background, border, icon
                                            // glyph and icon colour all come from
                                            // DiskStateBinding, so they redraw when IsEncrypted,
                                            // Status or LockedDiskIds change.
                                            Width = 40,
                                            Height = 40,
                                            CornerRadius = new CornerRadius(8),
                                            VerticalAlignment = VerticalAlignment.Center,
                                            [!Border.BackgroundProperty] = DiskStateBinding(DiskStatusBgConverter.Instance),
                                            [!Border.BorderBrushProperty] = DiskStateBinding(DiskStatusBorderConverter.Instance),
                                            BorderThickness = new Thickness(1),
                                            Child = new LucideIcon
                                            {
                                                Size = 20,
                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                [!LucideIcon.KindProperty] = DiskStateBinding(DiskLockIconKindConverter.Instance),
                                                [!LucideIcon.ForegroundProperty] = DiskStateBinding(DiskLockIconColorConverter.Instance)
                                            }
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = BindTo(ItemPath(Clr("DisplayName", (DiskItemViewModel item) => item.DisplayName))),
                                            FontSize = 15,
                                            FontWeight = FontWeight.SemiBold,
                                            Foreground = Brush(240, 246, 252),
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            }
                        },
                        new Border
                        {
                            [!Visual.IsVisibleProperty] = EncryptionModeIs("managed"),
                            Background = Brush(30, 58, 95),
                            BorderBrush = Brush(37, 99, 235),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(10, 8, 10, 8),
                            Margin = new Thickness(0, 10, 0, 0),
                            Child = new DockPanel
                            {
                                Children =
                                {
                                    new Button
                                    {
                                        // The Upgrade button binds UpgradeEncryptionRequested
                                        // through the ItemsControl ancestor, while the menu entry
                                        // of the same name binds through RootWindow. A change to
                                        // either lookup affects only one of the two routes.
                                        [DockPanel.DockProperty] = Dock.Right,
                                        Classes = { "sd-primary" },
                                        Padding = new Thickness(10, 4, 10, 4),
                                        FontSize = 11,
                                        [!Button.CommandProperty] = BindTo(ItemsViewModelPath(
                                            Clr("UpgradeEncryptionRequested", (MainViewModel vm) => vm.UpgradeEncryptionRequested))),
                                        [!Button.CommandParameterProperty] = CurrentItem(),
                                        Content = "Upgrade"
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new LucideIcon
                                            {
                                                // The banner sits below the header with a 10-unit
                                                // top margin and is shown only when
                                                // EncryptionModeIs("managed") allows it. This
                                                // matches the visibility test on the Upgrade
                                                // Encryption menu entry.
                                                Kind = LucideIconKind.ShieldAlert,
                                                Foreground = Brush(245, 158, 11),
                                                Size = 14
                                            },
                                            new TextBlock
                                            {
                                                Text = "Legacy encryption — upgrade for enhanced security",
                                                FontSize = 11,
                                                Foreground = Brush(191, 219, 254),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                TextWrapping = TextWrapping.Wrap
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            // The caller receives the tree typed as object; the card's DataContext is not set here
            // and must be supplied by the host for any of the item bindings to resolve.
            return r;
        }
    }
}
