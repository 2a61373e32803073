/*
 * Manages the library folder list in settings. Construction starts loading folders, and the
 * commands add, remove or toggle a folder. Each command saves the change to the database before it
 * updates Folders, then calls the owner's callback and reports the result through localized
 * StatusText. Text falls back to the key when no translation is available.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Torletec.Data;
using Torletec.Core.Entities;
using Serilog;
using Torletec.App.Services;

namespace Torletec.App.ViewModels;

public partial class FoldersSettingsViewModel : ViewModelBase
{
    private readonly TorletecDbContext _db;
    private readonly ILocalizationService _localization;
    private readonly Action _onFoldersChanged;

    public ObservableCollection<FolderItemViewModel> Folders { get; } = new();

    [ObservableProperty]
    private FolderItemViewModel? _selectedFolder;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>Design-time constructor only.</summary>
    public FoldersSettingsViewModel()
    {
        _db = null!;
        _onFoldersChanged = () => { };
    }

    public FoldersSettingsViewModel(TorletecDbContext db, ILocalizationService localization, Action onFoldersChanged)
    {
        _db = db;
        _localization = localization;
        _onFoldersChanged = onFoldersChanged;
        // The load is not awaited, so Folders may still be empty right after construction, and a
        // failed load is not observed here.
        _ = LoadFoldersAsync();
    }

    private string Text(string key) => _localization?.GetString(key) ?? key;

    /// <summary>
    /// The localized string is used as a composite format, e.g. "Added {0}" with "Photos" gives
    /// "Added Photos".
    /// </summary>
    private string Text(string key, params object[] args)
        => string.Format(Text(key), args);

    private async Task LoadFoldersAsync()
    {
        // Clearing first keeps a repeated load from duplicating rows. Each folder then gets its
        // own count of assets that are not marked deleted from the catalog.
        Folders.Clear();

        var folders = await _db.LibraryFolders
            .OrderBy(f => f.Name)
            .ToListAsync();

        foreach (var folder in folders)
        {
            var imageCount = await _db.ImageAssets
                .CountAsync(a => a.LibraryFolderId == folder.Id && !a.IsDeletedFromCatalog);

            Folders.Add(new FolderItemViewModel(folder, imageCount));
        }
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var topLevel = App.Services.GetRequiredService<Avalonia.Controls.Window>();
        var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Text("Status.SelectFolderToAdd"),
            AllowMultiple = false
        });

        // An empty result means no folder was picked, so nothing changes.
        if (result.Count == 0) return;

        var path = result[0].Path.LocalPath;
        var fileName = Path.GetFileName(path);
        // GetFileName returns empty for a root such as C:\, and in that case the full path becomes
        // the name.
        var name = string.IsNullOrEmpty(fileName) ? path : fileName;

        // Check if folder already exists
        if (await _db.LibraryFolders.AnyAsync(f => f.Path == path))
        {
            StatusText = Text("Status.FolderAlreadyExists");
            return;
        }

        var newFolder = new LibraryFolder
        {
            Path = path,
            Name = name,
            CreatedAt = DateTime.UtcNow,
            IsEnabled = true,
            IncludeSubfolders = true
        };

        _db.LibraryFolders.Add(newFolder);
        // The folder is saved before its row is built so the row reads the stored entity, and a
        // new folder starts with a count of zero.
        await _db.SaveChangesAsync();

        Folders.Add(new FolderItemViewModel(newFolder, 0));
        _onFoldersChanged();

        StatusText = Text("Status.AddedFolder", name);
        Log.Information("Added folder: {Path}", path);
    }

    [RelayCommand]
    private async Task RemoveFolderAsync()
    {
        if (SelectedFolder == null) return;

        // Fetches the entity again by Id, and does nothing if it no longer exists.
        var folder = await _db.LibraryFolders.FindAsync(SelectedFolder.Id);
        if (folder == null) return;

        // The count is captured before the row is removed and SelectedFolder is cleared, for use
        // in the message and the log.
        var imageCount = SelectedFolder.ImageCount;

        _db.LibraryFolders.Remove(folder);
        await _db.SaveChangesAsync();

        Folders.Remove(SelectedFolder);
        SelectedFolder = null;
        _onFoldersChanged();

        StatusText = Text("Status.RemovedFolder", imageCount);
        Log.Information("Removed folder: {Path} with {Count} images", folder.Path, imageCount);
    }

    [RelayCommand]
    private async Task ToggleFolderEnabledAsync(FolderItemViewModel folderVm)
    {
        if (folderVm == null) return;

        var folder = await _db.LibraryFolders.FindAsync(folderVm.Id);
        if (folder == null) return;

        // Flips the stored entity's flag, saves it, then copies the value to the row so that both
        // agree.
        folder.IsEnabled = !folder.IsEnabled;
        await _db.SaveChangesAsync();

        folderVm.IsEnabled = folder.IsEnabled;
        _onFoldersChanged();

        StatusText = folder.IsEnabled ? Text("Status.Enabled", folder.Name) : Text("Status.Disabled", folder.Name);
    }
}
