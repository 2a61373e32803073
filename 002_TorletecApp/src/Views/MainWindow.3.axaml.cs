using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Windows.Input;
using Torletec.App.ViewModels;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    private static readonly IDataTemplate IncludedTagTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTagChip("+", Color.FromUInt32(0xFF2E7D32), "RemoveIncludedTagCommand"));

    private static readonly ITemplate<Panel?> IncludedTagsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate ExcludedTagTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTagChip("-", Color.FromUInt32(0xFFC62828), "RemoveExcludedTagCommand"));

    private static readonly ITemplate<Panel?> ExcludedTagsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // Tunnel routing on the top level runs this handler before the focused control sees the
        // key, so arrows and Space still navigate when a list or button has focus.
        Avalonia.TopLevel.GetTopLevel(this)?.AddHandler(KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only fire when the Images tab is active and there are images to navigate
        if (TabImages is null || TabImages.IsVisible != true) return;
        // A selected index of 0 or more implies at least one item, so the modulo below never
        // divides by zero.
        if (FilmStripGrid?.SelectedIndex < 0) return;
        switch (e.Key)
        {
            // Adding ItemCount keeps the result non-negative: index 0 of 5 gives (0 - 1 + 5) % 5 =
            // 4, the last image.
            case Key.Left:  FilmStripGrid!.SelectedIndex = (FilmStripGrid.SelectedIndex - 1 + FilmStripGrid.ItemCount) % FilmStripGrid.ItemCount; e.Handled = true; break;
            case Key.Right: FilmStripGrid!.SelectedIndex = (FilmStripGrid.SelectedIndex + 1) % FilmStripGrid.ItemCount; e.Handled = true; break;
            case Key.Space: (DataContext as MainWindowViewModel)?.ToggleSelectCommand.Execute(null); e.Handled = true; break;
            // D0 to D9 are consecutive in the Key enum, so D3 - D0 gives rating 3.
            case >= Key.D1 and <= Key.D5: (DataContext as MainWindowViewModel)?.SetRatingCommand.Execute(e.Key - Key.D0); e.Handled = true; break;
        }
    }

    private void OnRatingDotPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: ItemVM vm } c && c.Tag is int n)
        { vm.Rating = n; e.Handled = true; }
    }

    private void OnFlagPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: ItemVM vm } c && c.Tag is FlagState s)
        { vm.Flag = vm.Flag == s ? FlagState.None : s; e.Handled = true; }
    }

    // A coloured tag chip: sign, tag name and a button that removes the tag via the list's view model.
    private static Control BuildTagChip(string sign, Color background, string removeCommand)
    {
        var name = new TextBlock { Foreground = Brushes.White };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var remove = new Button
        {
            Content = "x",
            Padding = new Thickness(2, 0, 2, 0),
            FontSize = 10,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
        };
        // The chip's own DataContext is the tag, so the command is looked up on the enclosing
        // ItemsControl's view model by name.
        remove.Bind(Button.CommandProperty, new Binding($"DataContext.{removeCommand}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // An empty binding passes the tag itself as the parameter.
        remove.Bind(Button.CommandParameterProperty, new Binding());

        return new Border
        {
            Background = new SolidColorBrush(background),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(0, 0, 4, 4),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = sign, Foreground = Brushes.White, FontWeight = FontWeight.Bold },
                    name,
                    remove,
                },
            },
        };
    }
}
