using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VallaDor.Desktop.Gui.Views.Dialogs;

public partial class DeleteDialogView : UserControl
{
    public DeleteDialogView() => AvaloniaXamlLoader.Load(this);
}
