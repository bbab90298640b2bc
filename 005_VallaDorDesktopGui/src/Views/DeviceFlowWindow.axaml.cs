/*
 * Avalonia window whose constructor builds its XAML-defined controls through InitializeComponent.
 */
using Avalonia.Controls;
using VallaDor.Desktop.Gui.ViewModels;

namespace VallaDor.Desktop.Gui.Views;

public partial class DeviceFlowWindow : Window
{
    public DeviceFlowWindow()
    {
        InitializeComponent();
    }
}
