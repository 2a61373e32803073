using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Torletec.App.Services;
using Torletec.App.ViewModels;
using Torletec.Core.Interfaces;
using Torletec.Data.Services;
using Serilog;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
    }

    /// <summary>
    /// Recent entries for deleted items are pruned each time the window opens. If the service is
    /// not registered, this step is skipped.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        var recentDataService = App.ServiceProvider?.GetService(typeof(RecentDataService)) as RecentDataService;
        recentDataService?.PruneDeleted();
    }

    private void OnImagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Avalonia.Controls.Border border && border.DataContext is MediaItemViewModel viewModel)
        {
            if (DataContext is MainWindowViewModel mainWindowViewModel)
            {
                // Fullscreen is chosen only while video is visible and the clicked file is not in
                // an excluded folder; every other click opens the detail window.
                if (mainWindowViewModel.IsVideoVisible && !IsExcludedFromFullscreenLaunch(MediaItemViewModelExtensions.GetPath(viewModel)))
                {
                    // If video is currently playing, play this media in fullscreen
                    mainWindowViewModel.IsVideoVisible = false;
                    new FullscreenMediaWindow(viewModel).Show();
                }
                else
                {
                    // Show in media detail window
                    mainWindowViewModel.IsVideoVisible = false;
                    new MediaDetailWindow(viewModel).Show();
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when a non-blank rule prefixes the path. An empty path, a missing
    /// preferences service or an empty rule list all allow fullscreen.
    /// </summary>
    internal static bool IsExcludedFromFullscreenLaunch(string filePath)
    {
        var logger = Log.ForContext<MainWindow>();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            logger.Debug("Fullscreen exclusion skipped: empty path");
            return false;
        }

        var preferencesService = App.ServiceProvider?.GetService(typeof(IPreferencesService)) as IPreferencesService;
        if (preferencesService == null)
        {
            logger.Warning("Fullscreen exclusion check skipped for {Path}: preferences service unavailable", filePath);
            return false;
        }

        var preferences = preferencesService.GetPreferences();
        var ruleCount = preferences.FullscreenLaunchExcludeFolderPrefixes?.Count ?? 0;
        logger.Debug(
            "Fullscreen exclusion check for {Path}. ExcludeRules={RuleCount}",
            filePath,
            ruleCount);

        if (preferences.FullscreenLaunchExcludeFolderPrefixes == null || preferences.FullscreenLaunchExcludeFolderPrefixes.Count == 0)
        {
            logger.Debug("Fullscreen exclusion result for {Path}: allowed (no exclusion rules)", filePath);
            return false;
        }

        // Both the path and each rule use forward slashes, so rules written with either separator
        // match.
        var normalizedFilePath = filePath.Replace('\\', '/');
        foreach (var rule in preferences.FullscreenLaunchExcludeFolderPrefixes)
        {
            // Blank rules are skipped instead of being treated as "/", which would match every
            // rooted path.
            if (string.IsNullOrWhiteSpace(rule))
                continue;

            // Trimming and a trailing '/' keep a rule from matching sibling folders: rule
            // "C:\Media\Vid" becomes "C:/Media/Vid/", so "C:/Media/Videos/a.mp4" is not excluded
            // while "C:/Media/Vid/a.mp4" is.
            var normalizedRule = rule.Replace('\\', '/').Trim();
            if (!normalizedRule.EndsWith('/'))
                normalizedRule += '/';

            // Matching ignores case; the first matching rule wins and the remaining rules are not
            // checked.
            if (normalizedFilePath.StartsWith(normalizedRule, StringComparison.OrdinalIgnoreCase))
            {
                logger.Information(
                    "Fullscreen exclusion matched for {Path}. Rule={Rule}",
                    filePath,
                    rule);
                return true;
            }
        }

        logger.Debug("Fullscreen exclusion result for {Path}: allowed", filePath);
        return false;
    }

    /// <summary>
    /// Each running operation is checked on its own, so more than one progress dialog can be
    /// reopened in one call. CanExecute is checked so a command that is unavailable is skipped.
    /// </summary>
    internal static void TryShowSyncProgressIfRunning()
    {
        // Nothing is reopened unless the current window's DataContext is a MainWindowViewModel.
        if (Current?.DataContext is not MainWindowViewModel mainWindowViewModel)
            return;

        var fullSyncVm = App.ServiceProvider?.GetService(typeof(FullSyncProgressDialogViewModel)) as FullSyncProgressDialogViewModel;
        if (fullSyncVm != null && (fullSyncVm.IsGenerating || fullSyncVm.IsSyncing))
        {
            if (mainWindowViewModel.ShowFullSyncProgressCommand.CanExecute(null))
                mainWindowViewModel.ShowFullSyncProgressCommand.Execute(null);
        }

        var fullMetadataGenerationVm = App.ServiceProvider?.GetService(typeof(FullMetadataGenerationProgressDialogViewModel)) as FullMetadataGenerationProgressDialogViewModel;
        if (fullMetadataGenerationVm != null && fullMetadataGenerationVm.IsGenerating)
        {
            if (mainWindowViewModel.ShowFullMetadataGenerationProgressCommand.CanExecute(null))
                mainWindowViewModel.ShowFullMetadataGenerationProgressCommand.Execute(null);
        }

        var rescanVm = App.ServiceProvider?.GetService(typeof(RescanDialogViewModel)) as RescanDialogViewModel;
        if (rescanVm?.IsRescanning == true)
        {
            if (mainWindowViewModel.ShowRescanDialogCommand.CanExecute(null))
                mainWindowViewModel.ShowRescanDialogCommand.Execute(null);
        }
    }

    /// <summary>
    /// Template content gets the item as DataContext, so list-level properties and commands are
    /// read from the ancestor ItemsControl's DataContext.
    /// </summary>
    private static Binding CreateItemsControlViewModelBinding(string propertyName)
    {
        return new Binding("DataContext." + propertyName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static Button CreateTagActionButton(string content, string commandName, string toolTipKey)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(4, 0, 4, 0)
        };
        button.Bind(Button.CommandProperty, CreateItemsControlViewModelBinding(commandName));
        // An empty binding passes the tag item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // A dynamic resource lets the tooltip text follow resource changes at runtime.
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(toolTipKey));
        return button;
    }

    internal static IDataTemplate CreateTagChipTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            panel.Children.Add(nameText);
            panel.Children.Add(CreateTagActionButton("+", "IncludeTagCommand", "Tooltip.Include"));
            panel.Children.Add(CreateTagActionButton("-", "ExcludeTagCommand", "Tooltip.Exclude"));

            var border = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 0, 6, 6),
                Child = panel
            };
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
            return border;
        });
    }

    internal static ITemplate<Panel?> CreateWrapPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    internal IDataTemplate CreateMediaThumbnailTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var image = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            image.Bind(Image.SourceProperty, new Binding("Thumbnail"));

            var fileNameText = new TextBlock
            {
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));

            var captionBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0x80000000),
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(4, 2, 4, 2),
                Child = fileNameText
            };
            // The file name caption shows only while Thumbnail is unset, so items without a
            // thumbnail still show something.
            captionBorder.Bind(IsVisibleProperty, new Binding("!Thumbnail"));

            var content = new Panel();
            content.Children.Add(image);
            content.Children.Add(captionBorder);

            var border = new Border
            {
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = content
            };
            // Size comes from the ItemsControl's view model, so changing ThumbnailSize resizes
            // every cell at once.
            border.Bind(WidthProperty, CreateItemsControlViewModelBinding("ThumbnailSize"));
            border.Bind(HeightProperty, CreateItemsControlViewModelBinding("ThumbnailSize"));
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
            border.Bind(Border.BorderThicknessProperty, new Binding("IsSelected")
            {
                Converter = this.FindResource("BoolToThicknessConverter") as IValueConverter
            });
            // Bubble is included so presses on the inner image or caption still reach this border,
            // which is the sender the click handler expects.
            border.AddHandler(PointerPressedEvent, OnImagePointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            return border;
        });
    }
}
