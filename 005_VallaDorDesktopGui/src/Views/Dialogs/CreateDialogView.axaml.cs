using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VallaDor.Desktop.Gui.Views.Dialogs;

public partial class CreateDialogView : UserControl
{
    public CreateDialogView() => AvaloniaXamlLoader.Load(this);
}
