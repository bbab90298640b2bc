using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using VallaDor.Desktop.Gui;
using VallaDor.Desktop.Gui.Views;
namespace VallaDor.Desktop.Gui.Views
{
    public partial class MainWindow : Window 
    {
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.0.0")]
        internal Window RootWindow;

        public MainWindow()
        {
            InitializeComponent(true);
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.0.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true) 
        {
            if(loadXaml) 
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

            {
                var scope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
                RootWindow = scope?.Find<global::Avalonia.Controls.Window>("RootWindow");
            }
        }
    }
}
