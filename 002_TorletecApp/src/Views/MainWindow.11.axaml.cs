using Avalonia.Controls;
using Avalonia.Interactivity;
using Torletec.App.ViewModels;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the XAML layout; without it the window shows no controls.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
