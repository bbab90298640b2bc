using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VallaDor.Desktop.Gui.Views.Dialogs;

public partial class RecoverDialogView : UserControl
{
    public RecoverDialogView() => AvaloniaXamlLoader.Load(this);
}
