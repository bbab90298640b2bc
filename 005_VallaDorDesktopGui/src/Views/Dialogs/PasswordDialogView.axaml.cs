using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VallaDor.Desktop.Gui.Views.Dialogs;

public partial class PasswordDialogView : UserControl
{
    public PasswordDialogView() => AvaloniaXamlLoader.Load(this);
}
