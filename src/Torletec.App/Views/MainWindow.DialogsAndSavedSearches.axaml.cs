/*
 * Provides the main window's update check, two modal dialogs built in code, and the layout for one
 * saved-search entry. The update check queries a Velopack GitHub source. It then reports through
 * ShowMessage, or asks through ShowConfirm before downloading, applying and restarting. Each
 * dialog finds its buttons by child index, gives them a SimpleCommand that closes the window, and
 * awaits ShowDialog, so callers resume only after it closes. Saved-search entries bind to their
 * item's Name and IsEditing, and reach the delete command through the enclosing ItemsControl's
 * data context.
 */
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
    /// <summary>
    /// The public entry point always reports its outcome, including the up-to-date case and
    /// failures.
    /// </summary>
    public async Task CheckForUpdatesAsync() => await CheckForUpdatesAsync(silent: false);

    /// <summary>
    /// When silent is true, only an available update produces UI; the up-to-date message and any
    /// error are suppressed.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent)
    {
        try
        {
            var source = new GithubSource("https://code.example/owner/repo", null, false);
            var updateManager = new UpdateManager(source);
            var updateInfo = await updateManager.CheckForUpdatesAsync();
            // Velopack returns null when no newer release exists.
            if (updateInfo is null)
            {
                if (!silent)
                    await ShowMessage("Up to date", $"You are on the latest version ({updateManager.CurrentVersion}).");
                return;
            }

            var result = await ShowConfirm(
                $"A new version is available: v{updateInfo.TargetFullRelease.Version}\n\nInstall and restart?");
            // Declining leaves the app running with nothing downloaded.
            if (result)
            {
                await updateManager.DownloadUpdatesAsync(updateInfo);
                // Reached only after the download completes; this applies the staged update and
                // restarts the app.
                updateManager.ApplyUpdatesAndRestart(updateInfo);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the check, download or apply lands here, so it does not propagate
            // out of this method's try block.
            if (!silent)
                await ShowMessage("Update check failed", ex.Message);
        }
    }

    private async void OnCheckForUpdatesClicked(object? sender, RoutedEventArgs e)
        => await CheckForUpdatesAsync();

    private async Task ShowMessage(string title, string message)
    {
        var dialog = new Window
        {
            Title = title, Width = 400, Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(20), Spacing = 15,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new Button { Content = "OK", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right }
                }
            }
        };
        // The OK button is found as the panel's second child, so reordering the children breaks
        // this lookup.
        var okBtn = ((StackPanel)dialog.Content!).Children[1] as Button;
        okBtn!.Command = new SimpleCommand(() => dialog.Close());
        // Completes when the dialog closes, whether through OK or the window's own close button.
        await dialog.ShowDialog(this);
    }

    private async Task<bool> ShowConfirm(string message)
    {
        // Captured by both button commands; stays false if the window is closed without pressing
        // either button.
        var result = false;
        var dialog = new Window
        {
            Title = "Confirm", Width = 400, Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(20), Spacing = 15,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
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
        // Index 1 is the nested button row; inside it, Cancel is child 0 and OK is child 1,
        // matching the order declared above.
        var buttons = ((StackPanel)dialog.Content!).Children[1] as StackPanel;
        var cancelBtn = buttons?.Children[0] as Button;
        var okBtn = buttons?.Children[1] as Button;
        okBtn!.Command = new SimpleCommand(() => { result = true; dialog.Close(); });
        cancelBtn!.Command = new SimpleCommand(() => { result = false; dialog.Close(); });
        await dialog.ShowDialog(this);
        return result;
    }

    // ---- Saved search item layout ----

    private Border BuildSavedSearchItem()
    {
        var nameText = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name text and the rename box are bound to opposite values of IsEditing, so exactly
        // one of them is visible at a time.
        nameText.Bind(IsVisibleProperty, new Binding("!IsEditing"));

        var renameBox = new TextBox { MinWidth = 80 };
        renameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        renameBox.Bind(IsVisibleProperty, new Binding("IsEditing"));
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
            Padding = new Thickness(2, 0, 2, 0),
            FontSize = 10,
            Background = Brushes.Transparent
        };
        Grid.SetColumn(deleteBtn, 1);
        // The item's DataContext is the saved search itself, so the command is taken from the
        // ItemsControl's DataContext instead.
        deleteBtn.Bind(Button.CommandProperty, new Binding("DataContext.DeleteSavedSearchCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding passes the item's own DataContext, so the command receives the saved
        // search to delete.
        deleteBtn.Bind(Button.CommandParameterProperty, new Binding());
        // A resource observable keeps the tooltip current if the resource value changes.
        deleteBtn.Bind(ToolTip.TipProperty, deleteBtn.GetResourceObservable("Tooltip.Delete"));

        // The star column gives the label all remaining width and keeps the Auto-sized delete
        // button at the right edge.
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(4, 2, 4, 2),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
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

    /// <summary>
    /// Returns an empty panel; entries wrap onto new lines when they exceed the available width.
    /// </summary>
    private static WrapPanel BuildSavedSearchesPanel() => new();

    // Plain ICommand used only for dialog buttons
    private sealed class SimpleCommand(Action execute) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// CanExecute is always true, so there is never a change to announce and subscriptions are
        /// discarded.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        /// <summary>
        /// Ignores the parameter; the closure carries everything the dialog action needs.
        /// </summary>
        public void Execute(object? parameter) => execute();
    }
}
