using Avalonia.Controls;
using Avalonia.Interactivity;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Gui.ViewModels;
using VallaDor.Desktop.Gui.Views.Dialogs;
using VallaDor.Desktop.Gui.Views;

namespace VallaDor.Desktop.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The disk list draws each disk with the card XamlClosure_2 builds; the card finds the
    /// window's view model through this window's name scope.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        var scope = new WindowScope(NameScope.GetNameScope(this));
        this.FindControl<ItemsControl>("DiskList")!.ItemTemplate =
            new Avalonia.Controls.Templates.FuncDataTemplate<DiskItemViewModel>((_, _) => (Control)XamlClosure_2.Build_2(scope));
    }

    private sealed class WindowScope(INameScope? scope) : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(INameScope) ? scope : null;
    }
}
