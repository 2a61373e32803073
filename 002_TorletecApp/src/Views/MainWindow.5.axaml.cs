using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Torletec.App.ViewModels;
using Torletec.Scanner.Services;
using Velopack;
using Velopack.Sources;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The subscription is made here because DataContext is assigned after the constructor
        // runs.
        if (DataContext is MainWindowViewModel vm)
            vm.ShowWindowRequested += OnShowWindowRequested;
    }

    public void RegisterTrayIcon(TrayIcon trayIcon)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.RegisterTrayIcon(trayIcon);
    }

    public async Task CheckForUpdatesAsync() => await CheckForUpdatesAsync(silent: false);

    /// <summary>
    /// When silent is true, the "up to date" and failure messages are suppressed. The install
    /// prompt still appears whenever an update exists.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent)
    {
        try
        {
            var source = new GithubSource("https://code.example/owner/repo", null, false);
            var updateManager = new UpdateManager(source);
            var updateInfo = await updateManager.CheckForUpdatesAsync();
            // A null result means no newer release exists for this install.
            if (updateInfo is null)
            {
                if (!silent)
                    await ShowMessage("Up to date", $"You are on the latest version ({updateManager.CurrentVersion}).");
                return;
            }

            var result = await ShowConfirm(
                $"A new version is available: v{updateInfo.TargetFullRelease.Version}\n\nInstall and restart?");
            if (result)
            {
                await updateManager.DownloadUpdatesAsync(updateInfo);
                // This exits the current process to apply the update, so no code after this call
                // should be relied on.
                updateManager.ApplyUpdatesAndRestart(updateInfo);
            }
        }
        catch (Exception ex)
        {
            if (!silent)
                await ShowMessage("Update check failed", ex.Message);
        }
    }

    private async void OnCheckForUpdatesClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await CheckForUpdatesAsync();

    // ---- OS context menu handlers ----
    private void OnOsRenameClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SearchResultItemViewModel vm }) return;
        vm.StartRenaming();
    }

    private void OnOsTagClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SearchResultItemViewModel vm }) return;
        // Committing happens only when tagging is already active and the text is non-empty.
        // Otherwise, including when tagging with empty text, tagging is started or restarted.
        var newText = vm.IsTagging ? vm.GetTagText() : "";
        if (!string.IsNullOrEmpty(newText))
        {
            vm.CommitTags(newText);
        }
        else
        {
            vm.StartTagging();
        }
    }

    private void OnOsRescanClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SearchResultItemViewModel vm }) return;
        vm.TriggerRescanCommand.Execute(null);
    }

    private async void OnOsShowInFolderClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SearchResultItemViewModel vm }) return;
        var path = vm.FilePath;
        if (string.IsNullOrEmpty(path)) return;
        var topLevel = TopLevel.GetTopLevel(this);
        // If the storage provider cannot resolve the folder, the fallback runs explorer.exe with
        // /select, which opens the folder with the file highlighted.
        var folder = topLevel?.StorageProvider is { } sp
            ? await sp.TryGetFolderFromPathAsync(System.IO.Path.GetDirectoryName(path)!)
            : null;
        if (folder != null)
        {
            await topLevel!.Launcher.LaunchFileAsync(folder);
        }
        else
        {
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
    }

    private void OnOsDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SearchResultItemViewModel vm }) return;
        // In the designer, App and its service container are not available.
        if (Design.IsDesignMode) return;
        var app = Avalonia.Application.Current as App;
        // The view model comes from the service container, not DataContext. GetRequiredService
        // throws if MainWindowViewModel is not registered.
        var mainVm = app?.Services.GetRequiredService<MainWindowViewModel>();
        mainVm?.RequestDelete(vm);
    }

    private async void OnOsViewCopyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SearchResultItemViewModel vm }) return;
        if (string.IsNullOrEmpty(vm.FilePath)) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        try
        {
            var dataObject = new DataObject();
            // The path is stored as a file list rather than text, so pasting into a file manager
            // copies the file itself.
            dataObject.Set(DataFormats.FileNames, new[] { vm.FilePath });
            await topLevel.Clipboard!.SetDataObjectAsync(dataObject);
        }
        catch (Exception ex)
        {
            await ShowMessage("Copy failed", ex.Message);
        }
    }

    private void OnOsTrigram4Click(object? sender, RoutedEventArgs e)
        => _setSearchModeBar("Trigram4", "4-gram");

    private void OnOsModeTrigramClick(object? sender, RoutedEventArgs e)
        => _setSearchModeBar("Trigram3", "Trigram");

    private void OnOsModeStandardClick(object? sender, RoutedEventArgs e)
        => _setSearchModeBar("Fts", "Standard");

    /// <summary>
    /// The mode key and its display label are always set together so the bar text matches the
    /// active mode.
    /// </summary>
    private void _setSearchModeBar(string mode, string label)
    {
        if (Design.IsDesignMode || DataContext is not MainWindowViewModel vm) return;
        vm.SearchMode = mode;
        vm.SearchModeLabel = label;
    }

    // ---- Auto-suggest dropdown handlers ----

    private void OnSuggestionClicked(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if (sender is not Border { Tag: AutoSuggestItemViewModel item }) return;
        vm.SelectSuggestionCommand.Execute(item);
    }

    private void OnSuggestKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if (sender is not Border { Tag: AutoSuggestItemViewModel item }) return;

        switch (e.Key)
        {
            case Avalonia.Input.Key.Enter:
            case Avalonia.Input.Key.Space:
                vm.SelectSuggestionCommand.Execute(item);
                // Marking the key handled stops it from bubbling to parent controls. Keys other
                // than Enter, Space and Escape pass through unchanged.
                e.Handled = true;
                break;
            case Avalonia.Input.Key.Escape:
                vm.IsSuggestionsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void OnDeleteSuggestionClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if (sender is not Button b || b.Tag is not AutoSuggestItemViewModel item) return;
        vm.DeleteSuggestionCommand.Execute(item);
    }

    private void OnDeleteSuggestionsClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        vm.DeleteAllSuggestionsCommand.Execute(null);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing is always cancelled and the window is only hidden, so the app keeps running in
        // the tray. Quitting has to happen somewhere other than this handler.
        e.Cancel = true;
        // The members are looked up by name through reflection. If the DataContext lacks either
        // member, this step does nothing and the window still hides.
        var isSelectionMode = DataContext?.GetType().GetProperty("IsSelectionMode")?.GetValue(DataContext) is true;
        if (isSelectionMode)
            DataContext?.GetType().GetMethod("ExitSelectionModeCommand")?
                .Invoke(DataContext, null);
        Hide();
    }

    private void OnSidebarToggleClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.ToggleSidebarCommand.Execute(null);
    }

    private async Task ShowMessage(string title, string message)
    {
        var dialog = new Window
        {
            Title = title, Width = 400, Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20), Spacing = 15,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new Button { Content = "OK", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right }
                }
            }
        };
        // Index 1 is the OK button, so the order of the Children list above must stay as it is.
        var okBtn = ((StackPanel)dialog.Content!).Children[1] as Button;
        okBtn!.Command = new SimpleCommand(() => dialog.Close());
        await dialog.ShowDialog(this);
    }

    private async Task<bool> ShowConfirm(string message)
    {
        // This stays false when the dialog is closed without pressing a button, such as from the
        // title bar.
        var result = false;
        var dialog = new Window
        {
            Title = "Confirm", Width = 400, Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20), Spacing = 15,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Children =
                        {
                            new Button { Content = "Cancel" },
                            new Button { Content = "OK", Classes = { "accent" } }
                        }
                    }
                }
            }
        };
        // These lookups depend on the layout above: the button row is at index 1, Cancel is at
        // index 0 and OK is at index 1.
        var buttons = ((StackPanel)dialog.Content!).Children[1] as StackPanel;
        var cancelBtn = buttons?.Children[0] as Button;
        var okBtn = buttons?.Children[1] as Button;
        okBtn!.Command = new SimpleCommand(() => { result = true; dialog.Close(); });
        cancelBtn!.Command = new SimpleCommand(() => { result = false; dialog.Close(); });
        await dialog.ShowDialog(this);
        return result;
    }

    private async Task OnShowWindowRequested()
    {
        // The window is shown before the view model is notified, so OnWindowShown runs while the
        // window is visible.
        Show();
        if (DataContext is MainWindowViewModel vm)
            await vm.OnWindowShown();
    }

    private void OnSavedSearchPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a double left click starts a rename.
        if (e.GetCurrentPoint(sender as Border).Properties.IsLeftButtonPressed &&
            e.ClickCount == 2 && sender is Border b && b.DataContext is SavedSearchViewModel vm)
        {
            vm.StartRenameCommand.Execute(null);
        }
    }

    private void OnSavedSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is SavedSearchViewModel vm && e.Key == Avalonia.Input.Key.Enter)
        {
            vm.ApplyRenameCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing focus also applies the rename, so clicking away commits the edit the same way Enter
    /// does.
    /// </summary>
    private void OnSavedSearchLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is SavedSearchViewModel vm)
            vm.ApplyRenameCommand.Execute(null);
    }

    // ---- Saved search item layout ----

    private Border BuildSavedSearchItem()
    {
        var nameText = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name text and the rename box are bound to opposite values of IsRenaming, so exactly
        // one of them is visible at a time.
        nameText.Bind(IsVisibleProperty, new Binding("!IsRenaming"));

        var renameBox = new TextBox { MinWidth = 80 };
        renameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        renameBox.Bind(IsVisibleProperty, new Binding("IsRenaming"));
        renameBox.KeyDown += OnSavedSearchKeyDown;
        renameBox.LostFocus += OnSavedSearchLostFocus;

        var labelPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6,
            Children =
            {
                new TextBlock { Text = "🔍", Width = 16 },
                nameText,
                renameBox
            }
        };
        Grid.SetColumn(labelPanel, 0);

        var deleteBtn = new Button
        {
            Content = "x",
            Padding = new Avalonia.Thickness(2, 0, 2, 0),
            FontSize = 10,
            Background = Brushes.Transparent
        };
        Grid.SetColumn(deleteBtn, 1);
        // The command lives on the view model of the enclosing ItemsControl, not on the item, so
        // the binding walks up to that ancestor.
        deleteBtn.Bind(Button.CommandProperty, new Binding("DataContext.DeleteSavedSearchCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the item's own DataContext, the saved search, as the command
        // parameter.
        deleteBtn.Bind(Button.CommandParameterProperty, new Binding());
        // Binding the tooltip to the resource observable makes it update whenever the resource
        // changes.
        deleteBtn.Bind(ToolTip.TipProperty, deleteBtn.GetResourceObservable("Tooltip.Delete"));

        var border = new Border
        {
            Margin = new Avalonia.Thickness(0, 0, 0, 2),
            Padding = new Avalonia.Thickness(4, 2, 4, 2),
            Background = Brushes.Transparent,
            CornerRadius = new Avalonia.CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { labelPanel, deleteBtn }
            }
        };
        border.PointerPressed += OnSavedSearchPointerPressed;
        return border;
    }

    private static WrapPanel BuildSavedSearchesPanel() => new();

    // Plain ICommand used only for dialog buttons
    private sealed class SimpleCommand(Action execute) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// The event has no backing store because CanExecute is always true, so it never needs to
        /// be raised.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => execute();
    }
}
