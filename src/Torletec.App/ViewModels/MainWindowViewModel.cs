/*
 * Backs the main window: it holds the observable lists the views bind to (images, selection, tags,
 * categories, collections, saved searches, duplicates) and the flags that enable or disable
 * actions. The main constructor wires in the database, scanner, thumbnail, platform and
 * localization services, then starts loading data without waiting for it. The settings dialogs get
 * callbacks that reload folders or tags from the database into these lists once they change
 * something. Adding a folder saves it and scans it at once. Image selection keeps the
 * SelectedImages list, SelectedImage and each image's IsSelected flag in step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torletec.App.Services;
using Torletec.Core.Entities;
using Torletec.Core.Interfaces;
using Torletec.Data;
using Microsoft.EntityFrameworkCore;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Controls;
using Velopack;
using Serilog;

namespace Torletec.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private const int PureRefCommandLengthLimit = 30000;
    /// <summary>
    /// These are nullable because the designer constructor leaves them null; methods dereference
    /// them with ! and so only work after the main constructor has run.
    /// </summary>
    private readonly TorletecDbContext? _db;
    private readonly IScannerService? _scanner;
    private readonly IThumbnailService? _thumbnails;
    private readonly IPlatformService? _platform;
    private readonly ILocalizationService? _localization;
    private bool _suppressFilterReload;
    private CancellationTokenSource? _filterReloadCts;
    /// <summary>
    /// Serves as the lower bound and also as the starting value of BackgroundScanIntervalMinutes,
    /// so the interval starts at 1 minute.
    /// </summary>
    private const int MinBackgroundScanIntervalMinutes = 1;
    private CancellationTokenSource? _backgroundScanCts;
    private bool _isBackgroundScanning;
    private bool _hasPendingSelectionFilterReload;
    private UpdateManager? _updateManager;
    private UpdateInfo? _availableUpdate;
    private VelopackAsset? _preparedUpdate;
    private bool _updateAvailable;

    // Автоматические свойства
    [ObservableProperty]
    private NavigationItemViewModel? _selectedNavigationItem;

    public ObservableCollection<ImageViewModel> Images { get; } = new();
    /// <summary>
    /// Holds the multi-selection, while SelectedImage tracks the most recently chosen image; either
    /// one can be non-empty on its own, as SelectedImageCount shows.
    /// </summary>
    public ObservableCollection<ImageViewModel> SelectedImages { get; } = new();

    [ObservableProperty]
    private ImageViewModel? _selectedImage;

    public ObservableCollection<LibraryFolderViewModel> LibraryFolders { get; } = new();
    public ObservableCollection<CategoryViewModel> Categories { get; } = new();

    [ObservableProperty]
    private CategoryViewModel? _selectedCategory;

    public ObservableCollection<TagViewModel> AllTags { get; } = new();
    public ObservableCollection<TagViewModel> AvailableTags { get; } = new();
    public ObservableCollection<TagViewModel> SelectedImageTags { get; } = new();
    public ObservableCollection<TagViewModel> FilteredTags { get; } = new();
    /// <summary>
    /// Tags in the include list carry FilterState true, and a tag's FilterState is reset to null
    /// when the filter lists are cleared.
    /// </summary>
    public ObservableCollection<TagViewModel> IncludeTags { get; } = new();
    public ObservableCollection<TagViewModel> ExcludeTags { get; } = new();
    public ObservableCollection<CategoryViewModel> SelectedImageCategories { get; } = new();
    public ObservableCollection<CategoryViewModel> AllCategoriesFlat { get; } = new();
    public ObservableCollection<CollectionViewModel> Collections { get; } = new();
    public ObservableCollection<CollectionViewModel> SelectedImageCollections { get; } = new();
    public ObservableCollection<SavedSearchViewModel> SavedSearches { get; } = new();
    public ObservableCollection<DuplicateGroupViewModel> DuplicateGroups { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _thumbnailSize = 128;

    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private string _statusBarText = "Ready";

    [ObservableProperty]
    private CollectionViewModel? _selectedCollection;

    [ObservableProperty]
    private string _tagSearchText = string.Empty;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isFindingDuplicates;

    [ObservableProperty]
    private bool _showDuplicates;

    [ObservableProperty]
    private bool _showAdvancedSearch;

    [ObservableProperty]
    private bool _showImagePreview;

    [ObservableProperty]
    private int _backgroundScanIntervalMinutes = MinBackgroundScanIntervalMinutes;

    [ObservableProperty]
    private string _currentLanguage = "en";

    [ObservableProperty]
    private string? _pureRefExecutablePath;

    // Конструктор для дизайнера
    public MainWindowViewModel()
    {
        // The localization service is not set here, so Text returns raw keys, AvailableLanguages
        // falls back to "en" and "ru", and the navigation names below are fixed English strings.
        _db = null!;
        _scanner = null!;
        _thumbnails = null!;
        _platform = null!;
        NavigationItems = new ObservableCollection<NavigationItemViewModel>
        {
            new() { Name = "All Images", Icon = "📷", Key = "all" },
            new() { Name = "Without Category", Icon = "📥", Key = "without-category" },
            new() { Name = "Without Tags", Icon = "🏷", Key = "without-tags" },
            new() { Name = "Favorites", Icon = "⭐", Key = "favorites" }
        };
    }

    // Основной конструктор
    public MainWindowViewModel(
        TorletecDbContext db,
        IScannerService scanner,
        IThumbnailService thumbnails,
        IPlatformService platform,
        ILocalizationService localization)
    {
        _db = db;
        _scanner = scanner;
        _thumbnails = thumbnails;
        _platform = platform;
        _localization = localization;
        // The "all" key is treated as no filter by HasActiveFilters, and index 0 is used as the
        // reset target when a tag filter is applied from the tags dialog.
        NavigationItems = new ObservableCollection<NavigationItemViewModel>
        {
            new() { Name = Text("Nav.AllImages"), Icon = "📷", Key = "all" },
            new() { Name = Text("Nav.WithoutCategory"), Icon = "📥", Key = "without-category" },
            new() { Name = Text("Nav.WithoutTags"), Icon = "🏷", Key = "without-tags" },
            new() { Name = Text("Nav.Favorites"), Icon = "⭐", Key = "favorites" }
        };
        StatusText = Text("Status.Ready");
        StatusBarText = Text("Status.Ready");

        // The load task is discarded, so the constructor returns before any data is present and
        // the lists fill in later.
        _ = LoadDataAsync();
    }

    /// <summary>
    /// Falls back to the key itself when there is no service or it returns null; for example,
    /// Text("Status.Ready") without a service yields "Status.Ready".
    /// </summary>
    private string Text(string key) => _localization?.GetString(key) ?? key;

    /// <summary>
    /// The localized text of the key is used as the format string, so its placeholders must match
    /// the count of args.
    /// </summary>
    private string Text(string key, params object[] args) => string.Format(Text(key), args);

    // Свойства
    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; }
    public string[] AvailableLanguages => _localization?.AvailableLanguages ?? ["en", "ru"];
    public bool HasImages => Images.Count > 0;
    /// <summary>
    /// PureRef opening is allowed only with at least one image and while neither a scan nor a
    /// duplicate search is running.
    /// </summary>
    public bool CanOpenInPureRef => Images.Count > 0 && !IsScanning && !IsFindingDuplicates;
    public bool CanOpenSelectedInPureRef => HasImageSelection && !IsScanning && !IsFindingDuplicates;
    public bool HasTagFilter => IncludeTags.Count > 0 || ExcludeTags.Count > 0;
    public bool HasActiveFilters => !string.IsNullOrWhiteSpace(SearchText)
                                     || (SelectedNavigationItem != null && SelectedNavigationItem.Key != "all")
                                     || SelectedCategory != null
                                     || SelectedCollection != null
                                     || HasTagFilter;
    /// <summary>
    /// With an empty SelectedImages list but a SelectedImage set, the count is 1; with both empty
    /// it is 0.
    /// </summary>
    public int SelectedImageCount => SelectedImages.Count > 0 ? SelectedImages.Count : SelectedImage == null ? 0 : 1;
    public bool HasImageSelection => SelectedImageCount > 0;
    public bool HasMultipleImagesSelected => SelectedImageCount > 1;
    /// <summary>
    /// True only if there is at least one target image and every one of them is a favorite; an
    /// empty target set gives false.
    /// </summary>
    public bool SelectedImageIsFavorite => GetTargetImages().Count > 0 && GetTargetImages().All(image => image.IsFavorite);
    public string UpdateButtonText => Text(_updateAvailable ? "Button.InstallUpdate" : "Button.CheckUpdates");

    // Команды
    private async Task OpenFoldersSettingsAsync()
    {
        var mainWindow = App.Services.GetRequiredService<Window>();

        // The callback reloads the folder list from the database and re-evaluates ScanCommand,
        // because CanScan depends on LibraryFolders.Count, then refreshes images and navigation
        // counts.
        var viewModel = new FoldersSettingsViewModel(_db!, _localization!, async () =>
        {
            LibraryFolders.Clear();
            foreach (var folder in await _db!.LibraryFolders.ToListAsync())
            {
                LibraryFolders.Add(new LibraryFolderViewModel(folder));
            }
            ScanCommand.NotifyCanExecuteChanged();
            await LoadImagesAsync();
            UpdateNavigationCounts();
        });

        var settingsWindow = new Views.FoldersSettingsWindow
        {
            DataContext = viewModel
        };

        await settingsWindow.ShowDialog(mainWindow);
    }

    private async Task OpenTagsSettingsAsync()
    {
        var mainWindow = App.Services.GetRequiredService<Window>();

        // Declared before the view model so the tag callback can close this window; it is assigned
        // before ShowDialog, so it is set by the time the dialog can invoke the callback.
        Views.TagsSettingsWindow settingsWindow = null!;

        // The first callback reloads all tags (most used first, ties by name) and the selected
        // image's tags. The second takes a tag id, reloads the tags, closes the dialog and
        // replaces every filter with that single tag as an include filter.
        var viewModel = new TagsSettingsViewModel(_db!, _localization!, async () =>
        {
            AllTags.Clear();
            foreach (var tag in await _db!.Tags.OrderByDescending(t => t.UsageCount).ThenBy(t => t.Name).ToListAsync())
            {
                AllTags.Add(new TagViewModel(tag));
            }
            await LoadSelectedImageTagsAsync();
        }, async tagId =>
        {
            AllTags.Clear();
            foreach (var tag in await _db!.Tags.OrderByDescending(t => t.UsageCount).ThenBy(t => t.Name).ToListAsync())
            {
                AllTags.Add(new TagViewModel(tag));
            }

            var targetTag = AllTags.FirstOrDefault(t => t.Id == tagId);
            // If the tag no longer exists, nothing is reset and the dialog stays open.
            if (targetTag == null)
            {
                return;
            }

            settingsWindow?.Close();

            // Old filter tags lose their FilterState before the lists are cleared, so no tag keeps
            // a stale include or exclude mark.
            foreach (var tag in IncludeTags.Concat(ExcludeTags))
            {
                tag.FilterState = null;
            }
            IncludeTags.Clear();
            ExcludeTags.Clear();

            SelectedCategory = null;
            SelectedCollection = null;
            SearchText = string.Empty;
            SelectedNavigationItem = NavigationItems[0];
            // Setting false and then true makes sure a change notification is raised even if the
            // panel was already shown, since an observable property only notifies when its value
            // changes.
            ShowAdvancedSearch = false;
            ShowAdvancedSearch = true;

            // The tag is added only after all other filters are reset, so it ends up as the one
            // active filter before images are reloaded.
            IncludeTags.Add(targetTag);
            targetTag.FilterState = true;
            NotifyFiltersChanged();

            await LoadImagesAsync();
        });

        settingsWindow = new Views.TagsSettingsWindow
        {
            DataContext = viewModel
        };

        await settingsWindow.ShowDialog(mainWindow);
    }

    private async Task AddFolderAsync()
    {
        var mainWindow = App.Services.GetRequiredService<Window>();

        var storageProvider = mainWindow.StorageProvider;

        var options = new FolderPickerOpenOptions
        {
            Title = Text("Status.SelectFolderToScan"),
            AllowMultiple = false
        };

        var folders = await storageProvider.OpenFolderPickerAsync(options);
        // An empty result means the picker was cancelled.
        if (folders.Count == 0)
            return;

        var folderPath = folders[0].Path.LocalPath;
        // GetFileName returns an empty string for a root path such as a drive root, so the full
        // path becomes the name.
        var fileName = Path.GetFileName(folderPath);
        var folderName = string.IsNullOrEmpty(fileName) ? folderPath : fileName;

        // Проверяем, не существует ли уже такая папка
        var exists = await _db!.LibraryFolders.AnyAsync(f => f.Path == folderPath);
        if (exists)
        {
            StatusBarText = Text("Status.FolderAlreadyInLibrary");
            return;
        }

        // New folders start enabled and include subfolders, with a UTC creation time.
        var folder = new LibraryFolder
        {
            Path = folderPath,
            Name = folderName,
            CreatedAt = DateTime.UtcNow,
            IsEnabled = true,
            IncludeSubfolders = true
        };

        _db.LibraryFolders.Add(folder);
        // The folder is saved before its view model is added and before the first scan runs on it.
        await _db.SaveChangesAsync();

        LibraryFolders.Add(new LibraryFolderViewModel(folder));
        Log.Information("Added folder: {Path}", folderPath);

        // Запускаем первое сканирование
        await ScanFolderAsync(folder);
    }

    private async Task ScanAsync()
    {
        // Only enabled folders are scanned, one after another, each scan awaited before the next
        // starts.
        var enabledFolders = await _db!.LibraryFolders
            .Where(f => f.IsEnabled)
            .ToListAsync();

        foreach (var folder in enabledFolders)
        {
            await ScanFolderAsync(folder);
        }
    }

    /// <summary>
    /// Scanning is blocked while a scan is running or when the library has no folders; it is
    /// re-checked when IsScanning changes and by the folder callback after the folder list changes.
    /// </summary>
    private bool CanScan() => !IsScanning && LibraryFolders.Count > 0;

    private async Task ShowInExplorerAsync()
    {
        // Acts on SelectedImage alone, not on the whole multi-selection.
        if (SelectedImage == null) return;

        await _platform!.ShowInFileManagerAsync(SelectedImage.FilePath);
    }

    public void SelectImage(ImageViewModel image, bool toggle, bool range = false)
    {
        // A range request falls back to toggle or single selection when TrySelectImageRange
        // returns false.
        if (range && TrySelectImageRange(image))
        {
            return;
        }

        if (toggle)
        {
            // Removing from the selection makes the last remaining image current; for example,
            // with [A, B] selected, toggling B leaves [A] and SelectedImage becomes A, or null
            // when nothing is left.
            if (SelectedImages.Contains(image))
            {
                _ = SelectedImages.Remove(image);
                image.IsSelected = false;
                SelectedImage = SelectedImages.LastOrDefault();
            }
            else
            {
                SelectedImages.Add(image);
                image.IsSelected = true;
                SelectedImage = image;
            }
        }
        else
        {
            // A plain click replaces the selection with this one image.
            ClearSelectedImages();
            SelectedImages.Add(image);
            image.IsSelected = true;
            SelectedImage = image;
        }

        // Runs after every path except a successful range selection, which returns early.
        UpdateSelectionProperties();
    }
}
