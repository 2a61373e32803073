/*
 * Code-behind for the main window: it attaches item templates and panels to the window's lists and
 * combo boxes, turns pointer, key, focus and selection events into calls on the
 * MainWindowViewModel found in DataContext, and saves layout and settings to a JSON file. When the
 * window opens, saved state is restored before background scanning starts. When it closes,
 * scanning stops before the state is saved. Each handler checks the type of the sender's
 * DataContext and of the window's DataContext, and does nothing if either does not match.
 * SaveStateForUpdate lets outside code save the same state on demand.
 */
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using Torletec.App.ViewModels;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A saved width or height is applied only if it is above this value. A stored width of 80, for
    /// example, is skipped and the window keeps its current Width.
    /// </summary>
    private const double MinRestoredWindowSize = 100;
    /// <summary>
    /// Indented output is used only when the state file is written. LoadState deserializes with the
    /// default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public MainWindow()
    {
        // This must run first so that the named controls used below, such as NavigationList and
        // CategoryTree, are loaded before templates are assigned to them.
        InitializeComponent();

        // Templates built in code are handed to their lists here; a builder that returns one
        // control is wrapped in a data template.
        NavigationList.ItemTemplate = CreateEntryItemTemplate();
        CategoryTree.ItemTemplate = CreateCategoryItemTemplate();
        CollectionList.ItemTemplate = new FuncDataTemplate<CollectionViewModel>((_, _) => BuildCollectionItemTemplate());
        TagList.ItemTemplate = new FuncDataTemplate<TagViewModel>((_, _) => BuildTagItemTemplate());
        TagList.ItemsPanel = CreateWrapItemsPanel();
        SavedSearchList.ItemTemplate = new FuncDataTemplate<SavedSearchViewModel>((_, _) => BuildSavedSearchItem());
        AvailableTagsList.ItemTemplate = CreateAvailableTagChipTemplate();
        AvailableTagsList.ItemsPanel = CreateWrapPanelTemplate();
        SelectedImageTagsList.ItemTemplate = CreateTagChipTemplate();
        SelectedImageTagsList.ItemsPanel = CreateTagsPanelTemplate();
        FilteredTagsList.ItemTemplate = CreateTagButtonTemplate();
        FilteredTagsList.ItemsPanel = CreateTagButtonsPanelTemplate();
        SelectedImageCategoriesList.ItemTemplate = CreateCategoryChipTemplate();
        SelectedImageCategoriesList.ItemsPanel = CategoryItemsPanel;
        CategoryCombo.ItemTemplate = CreateCategoryNameTemplate();
        PreviewCategoryCombo.ItemTemplate = CreateCategoryNameTemplate();
        SelectedImageCollectionsList.ItemTemplate = CollectionChipTemplate;
        SelectedImageCollectionsList.ItemsPanel = CreateWrapItemsPanel();
        CollectionCombo.ItemTemplate = CollectionNameTemplate;
        PreviewCollectionCombo.ItemTemplate = CollectionNameTemplate;
        // The duplicate groups' copies are laid out inside a data template, so they find theirs
        // as resources.
        Resources["DuplicateItemTemplate"] = DuplicateItemTemplate;
        Resources["DuplicateItemsPanel"] = DuplicateItemsPanel;
    }

    /// <summary>
    /// State is restored before StartBackgroundScanning, so a saved BackgroundScanIntervalMinutes
    /// is already on the view model when scanning starts.
    /// </summary>
    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        RestoreUiState();

        if (DataContext is MainWindowViewModel vm)
        {
            vm.StartBackgroundScanning();
        }
    }

    /// <summary>
    /// Scanning stops before the state is written. The state is still saved when there is no view
    /// model, and then the view-model fields take the fallbacks set in SaveUiState.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.StopBackgroundScanning();
        }

        SaveUiState();
        base.OnClosing(e);
    }

    /// <summary>
    /// This is an async void event handler. Presses that start on a Button inside the tile return
    /// early, so the button's own click is not also treated as selecting the image.
    /// </summary>
    private async void OnImagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is Button)
        {
            return;
        }

        if (sender is Border { DataContext: ImageViewModel image })
        {
            if (DataContext is MainWindowViewModel vm)
            {
                // Marked before the await below, while the press is still routing, so parents do
                // not act on a double click too.
                e.Handled = e.ClickCount == 2;

                // A pending filter reload is committed first. That reload can replace the image
                // objects, so the tile's DataContext may no longer be the live instance.
                await vm.CommitPendingSelectionFilterReloadAsync();

                // The image is looked up again by Id, first in Images and then across every
                // duplicate group's images. If neither holds it, the press selects nothing.
                var currentImage = vm.Images.FirstOrDefault(current => current.Id == image.Id)
                    ?? vm.DuplicateGroups.SelectMany(g => g.Images).FirstOrDefault(current => current.Id == image.Id);
                if (currentImage == null)
                {
                    return;
                }

                image = currentImage;
                // The Ctrl and Shift modifiers are passed to SelectImage unchanged, and it decides
                // between single, toggled and range selection from them.
                var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
                var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                vm.SelectImage(image, ctrl, shift);

                // A double click first selects the image through the call above, then opens the
                // preview for that same image.
                if (e.ClickCount == 2)
                {
                    vm.OpenImagePreviewCommand.Execute(image);
                }
            }
        }
    }

    /// <summary>
    /// A press on the category that is already selected deselects it. Both the tree's SelectedItem
    /// and the view model are cleared, and the event is marked handled so the press goes no
    /// further.
    /// </summary>
    private void OnCategoryPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is StackPanel { DataContext: CategoryViewModel category } &&
            DataContext is MainWindowViewModel vm &&
            ReferenceEquals(vm.SelectedCategory, category))
        {
            CategoryTree.SelectedItem = null;
            vm.ClearCategorySelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only a left-button press on the tree's empty area clears the category selection. Right and
    /// middle presses return at once.
    /// </summary>
    private void OnCategoryTreeAreaPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Let actual category tree items handle their own selection and renames.
        if (e.Source is Control { DataContext: CategoryViewModel })
        {
            return;
        }

        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        CategoryTree.SelectedItem = null;
        vm.ClearCategorySelection();
        e.Handled = true;
    }

    /// <summary>
    /// A left press on a tag, but not on a button inside it, opens advanced search seeded with that
    /// tag and marks the event handled.
    /// </summary>
    private void OnTagPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (e.Source is Button)
        {
            return;
        }

        if (sender is Control { DataContext: TagViewModel tag } &&
            DataContext is MainWindowViewModel vm)
        {
            vm.OpenAdvancedSearchWithTagCommand.Execute(tag);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter commits the rename through the view-model command. Escape only sets IsEditing to false
    /// and does not call the rename command. Other keys pass through unhandled.
    /// </summary>
    private void OnCategoryKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox { DataContext: CategoryViewModel category })
        {
            switch (e.Key)
            {
                case Key.Enter:
                    if (DataContext is MainWindowViewModel vm)
                    {
                        vm.RenameCategoryCommand.Execute(category);
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    category.IsEditing = false;
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// The rename is committed on focus loss only while IsEditing is still true. After Escape has
    /// set it to false, leaving the box does not rename.
    /// </summary>
    private void OnCategoryLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: CategoryViewModel category } && category.IsEditing)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.RenameCategoryCommand.Execute(category);
            }
        }
    }

    /// <summary>
    /// Enter adds the current TagSearchText as a tag. If the text is empty or whitespace, Enter is
    /// left unhandled.
    /// </summary>
    private void OnTagInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is TextBox)
        {
            if (DataContext is MainWindowViewModel vm && !string.IsNullOrWhiteSpace(vm.TagSearchText))
            {
                vm.AddTagToImageCommand.Execute(vm.TagSearchText);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// The combo works as a one-shot picker. After the category is added, SelectedItem is reset to
    /// null so the same entry can be picked again. That reset raises SelectionChanged once more,
    /// but a null item fails the type check and nothing happens.
    /// </summary>
    private void OnCategoryComboSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo && combo.SelectedItem is CategoryViewModel category)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.AddCategoryToSelectedImageCommand.Execute(category);
            }
            combo.SelectedItem = null;
        }
    }

    /// <summary>
    /// A press on the selected collection deselects it by setting SelectedCollection to null.
    /// Unlike the category handler, this one does not reset any list control.
    /// </summary>
    private void OnCollectionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is StackPanel { DataContext: CollectionViewModel collection } &&
            DataContext is MainWindowViewModel vm &&
            ReferenceEquals(vm.SelectedCollection, collection))
        {
            vm.SelectedCollection = null;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Same Enter and Escape pattern as category editing: Enter commits through
    /// RenameCollectionCommand, and Escape only sets IsEditing to false.
    /// </summary>
    private void OnCollectionKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox { DataContext: CollectionViewModel collection })
        {
            switch (e.Key)
            {
                case Key.Enter:
                    if (DataContext is MainWindowViewModel vm)
                    {
                        vm.RenameCollectionCommand.Execute(collection);
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    collection.IsEditing = false;
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Commits only while IsEditing is still true, so focus leaving after Escape does not rename.
    /// </summary>
    private void OnCollectionLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: CollectionViewModel collection } && collection.IsEditing)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.RenameCollectionCommand.Execute(collection);
            }
        }
    }

    /// <summary>
    /// Adds the picked collection, then clears the combo so the same collection can be chosen
    /// again.
    /// </summary>
    private void OnCollectionComboSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo && combo.SelectedItem is CollectionViewModel collection)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.AddToCollectionCommand.Execute(collection);
            }
            combo.SelectedItem = null;
        }
    }

    /// <summary>
    /// The preview pane's copies of the category, tag and collection handlers behave the same as
    /// the main panel's.
    /// </summary>
    private void OnPreviewCategoryComboSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo && combo.SelectedItem is CategoryViewModel category)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.AddCategoryToSelectedImageCommand.Execute(category);
            }
            combo.SelectedItem = null;
        }
    }

    private void OnPreviewTagInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is TextBox)
        {
            if (DataContext is MainWindowViewModel vm && !string.IsNullOrWhiteSpace(vm.TagSearchText))
            {
                vm.AddTagToImageCommand.Execute(vm.TagSearchText);
                e.Handled = true;
            }
        }
    }

    private void OnPreviewCollectionComboSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo && combo.SelectedItem is CollectionViewModel collection)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.AddToCollectionCommand.Execute(collection);
            }
            combo.SelectedItem = null;
        }
    }

    /// <summary>
    /// The language combo's items are plain strings, and the chosen one is passed to SetLanguage.
    /// </summary>
    private void OnLanguageSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo && combo.SelectedItem is string language
            && DataContext is MainWindowViewModel vm)
        {
            vm.SetLanguage(language);
        }
    }

    /// <summary>
    /// A press on a saved search applies it. The event is not marked handled, so parent controls
    /// still receive the press.
    /// </summary>
    private void OnSavedSearchPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border { DataContext: SavedSearchViewModel search } &&
            DataContext is MainWindowViewModel vm)
        {
            vm.ApplySavedSearchCommand.Execute(search);
        }
    }

    /// <summary>
    /// Same rename pattern as categories and collections, here applied to saved searches.
    /// </summary>
    private void OnSavedSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox { DataContext: SavedSearchViewModel search })
        {
            switch (e.Key)
            {
                case Key.Enter:
                    if (DataContext is MainWindowViewModel vm)
                    {
                        vm.RenameSavedSearchCommand.Execute(search);
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    search.IsEditing = false;
                    e.Handled = true;
                    break;
            }
        }
    }

    private void OnSavedSearchLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: SavedSearchViewModel search } && search.IsEditing)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.RenameSavedSearchCommand.Execute(search);
            }
        }
    }

    /// <summary>
    /// Nothing is restored if the file is missing or unreadable. Every size and setting is applied
    /// only when it is above zero, so a zero value keeps whatever the window already has.
    /// </summary>
    private void RestoreUiState()
    {
        var state = LoadState();
        if (state is null)
        {
            return;
        }

        if (state.WindowWidth > MinRestoredWindowSize)
        {
            Width = state.WindowWidth;
        }

        if (state.WindowHeight > MinRestoredWindowSize)
        {
            Height = state.WindowHeight;
        }

        if (state.LeftColumnWidth > 0)
        {
            // Column 0 and column 4 of MainContentGrid, and rows 1 and 3 of LeftPanelGrid, get
            // fixed pixel sizes, replacing whatever sizing they had before.
            MainContentGrid.ColumnDefinitions[0].Width = new GridLength(state.LeftColumnWidth);
        }

        if (state.RightColumnWidth > 0)
        {
            MainContentGrid.ColumnDefinitions[4].Width = new GridLength(state.RightColumnWidth);
        }

        if (state.CategoryRowHeight > 0)
        {
            LeftPanelGrid.RowDefinitions[1].Height = new GridLength(state.CategoryRowHeight);
        }

        if (state.LeftLowerRowHeight > 0)
        {
            LeftPanelGrid.RowDefinitions[3].Height = new GridLength(state.LeftLowerRowHeight);
        }

        if (DataContext is MainWindowViewModel vm)
        {
            if (state.ThumbnailSize > 0)
            {
                vm.ThumbnailSize = state.ThumbnailSize;
            }
            if (state.BackgroundScanIntervalMinutes > 0)
            {
                vm.BackgroundScanIntervalMinutes = System.Math.Max(state.BackgroundScanIntervalMinutes, 1);
            }
            if (!string.IsNullOrEmpty(state.Language))
            {
                vm.SetLanguage(state.Language);
            }
            if (!string.IsNullOrWhiteSpace(state.PureRefExecutablePath))
            {
                vm.PureRefExecutablePath = state.PureRefExecutablePath;
            }
        }

        // WindowState is parsed from its saved name. A null or unknown name leaves the state
        // unchanged. It is applied after Width and Height have been set.
        if (System.Enum.TryParse<WindowState>(state.WindowState, out var windowState))
        {
            WindowState = windowState;
        }
    }

    /// <summary>
    /// Public entry point that writes the same state SaveUiState writes on closing.
    /// </summary>
    public void SaveStateForUpdate()
    {
        SaveUiState();
    }

    /// <summary>
    /// Column and row sizes are saved from ActualWidth and ActualHeight, so star or auto sizes are
    /// recorded as their rendered pixels and come back as fixed pixels. Without a view model,
    /// ThumbnailSize is saved as 0, which restore skips, the interval as 1, and Language as "en".
    /// </summary>
    private void SaveUiState()
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            var state = new UiState
            {
                WindowWidth = Width,
                WindowHeight = Height,
                WindowState = WindowState.ToString(),
                LeftColumnWidth = MainContentGrid.ColumnDefinitions[0].ActualWidth,
                RightColumnWidth = MainContentGrid.ColumnDefinitions[4].ActualWidth,
                CategoryRowHeight = LeftPanelGrid.RowDefinitions[1].ActualHeight,
                LeftLowerRowHeight = LeftPanelGrid.RowDefinitions[3].ActualHeight,
                ThumbnailSize = vm?.ThumbnailSize ?? 0,
                BackgroundScanIntervalMinutes = vm?.BackgroundScanIntervalMinutes ?? 1,
                Language = vm?.CurrentLanguage ?? "en",
                PureRefExecutablePath = vm?.PureRefExecutablePath
            };

            var path = GetStatePath();
            var directory = System.IO.Path.GetDirectoryName(path);
            // The folder is created before writing so the first save succeeds. CreateDirectory
            // does nothing if the folder already exists.
            if (directory is not null)
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            System.IO.File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
            // State persistence should never block closing the app.
        }
    }

    /// <summary>
    /// Returns null when the file does not exist, when reading or parsing throws, or when the JSON
    /// itself is null. Callers treat every one of these cases as "no saved state".
    /// </summary>
    private static UiState? LoadState()
    {
        try
        {
            var path = GetStatePath();
            return System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<UiState>(System.IO.File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both saving and loading use this one per-user path, so they always read and write the same
    /// file.
    /// </summary>
    private static string GetStatePath()
    {
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        // The state file lives in the user's local application data folder, e.g. under a Torletec
        // subfolder as ui-state.json.
        return System.IO.Path.Combine(localAppData, "Torletec", "ui-state.json");
    }
}
