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
}
