/*
 * Avalonia window code-behind that loads its XAML layout and closes itself from a click handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Torletec.App.ViewModels;
using Torletec.Platform;

namespace Torletec.App.Views;

public partial class FoldersSettingsWindow : Window
{
    public FoldersSettingsWindow()
    {
        // Builds the window from its XAML markup before the window is used.
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
