using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VallaDor.Desktop.Gui.Views.Dialogs;

public partial class ChangePasswordDialogView : UserControl
{
    public ChangePasswordDialogView() => AvaloniaXamlLoader.Load(this);
}
