/*
 * Scans a library folder into the image catalog database and keeps the gallery, tag list,
 * navigation counts and status text in step with it. ScanFolderAsync streams files from the
 * scanner, adds each path not yet in the catalog as an ImageAsset with its thumbnail and hashes,
 * and puts matching ones at the top of the gallery. It then passes the set of seen paths to
 * RemoveMissingAssetsAsync, which drops the catalog rows, thumbnails and view models of files that
 * were not found. IsScanning stays true for the whole scan and gates the progress reports, and the
 * finally block refreshes counts and command states whether the scan succeeds or fails. The
 * category helpers walk the CategoryViewModel tree recursively.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Torletec.Core.Entities;
using Torletec.Core.Enums;
using Torletec.Core.Interfaces;
using Torletec.Data;
using Torletec.Platform;
using Serilog;
using System.Collections.ObjectModel;

namespace Torletec.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds AvailableTags from AllTags, in AllTags order, keeping only tags that are attached
    /// to at least one image in the gallery and are not already an include or exclude filter. For
    /// example, with tags 1, 2 and 3 on visible images and tag 2 in IncludeTags, only 1 and 3 are
    /// added.
    /// </summary>
    private async Task UpdateAvailableTagsAsync()
    {
        var imageIds = Images.Select(i => i.Id).ToList();
        // An empty gallery runs no query and leaves the list empty.
        if (imageIds.Count == 0)
        {
            AvailableTags.Clear();
            return;
        }

        var tagIdsOnVisibleImages = (await _db.ImageAssetTags
            .Where(it => imageIds.Contains(it.ImageAssetId))
            .Select(it => it.TagId)
            .Distinct()
            .ToListAsync())
            .ToHashSet();

        var excludedTagIds = IncludeTags.Select(t => t.Id)
            .Concat(ExcludeTags.Select(t => t.Id))
            .ToHashSet();

        AvailableTags.Clear();
        foreach (var tag in AllTags)
        {
            if (tagIdsOnVisibleImages.Contains(tag.Id) && !excludedTagIds.Contains(tag.Id))
            {
                AvailableTags.Add(tag);
            }
        }
    }

    /// <summary>
    /// Clears IsSelected on every node of the given trees, depth first, through all levels of
    /// Children.
    /// </summary>
    private void DeselectAllCategories(ObservableCollection<CategoryViewModel> categories)
    {
        foreach (var category in categories)
        {
            category.IsSelected = false;
            DeselectAllCategories(category.Children);
        }
    }

    /// <summary>
    /// Yields the category's own Id first and then its descendants in pre-order, so each parent
    /// comes before its children; every level of depth adds one layer of nested iterators.
    /// </summary>
    private IEnumerable<int> GetCategoryTreeIds(CategoryViewModel category)
    {
        yield return category.Id;

        foreach (var child in category.Children)
        {
            foreach (var childId in GetCategoryTreeIds(child))
            {
                yield return childId;
            }
        }
    }

    /// <summary>
    /// Any exception ends the whole scan in the catch block. Rows already saved stay in the
    /// catalog, and the removal of missing files is skipped.
    /// </summary>
    private async Task ScanFolderAsync(LibraryFolder folder)
    {
        IsScanning = true;
        StatusBarText = Text("Status.ScanningFolder", folder.Name);

        try
        {
            // A missing folder ends the scan before anything is read, so its assets are not
            // removed as missing while it is unavailable.
            if (!_platform.DirectoryExists(folder.Path))
            {
                StatusBarText = Text("Status.ScanFailed", Text("Status.FolderUnavailable"));
                return;
            }

            var extensions = IScannerService.DefaultExtensions;
            var progress = new Progress<ScanProgress>(p =>
            {
                // Reports are posted to the UI thread, so the last one can arrive after the scan
                // has ended; it is dropped so that the completion message stays.
                if (IsScanning)
                    StatusBarText = Text("Status.ScanningProgress", p.FilesFound, p.DirectoriesScanned);
            });

            int newCount = 0;
            // Paths are compared case-insensitively, so a path reported with different casing
            // still counts as seen when missing assets are removed.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await foreach (var file in _scanner.ScanAsync(folder.Path, folder.IncludeSubfolders, extensions, progress))
            {
                // Every scanned path is recorded, including paths already in the catalog, because
                // this set decides which existing rows are kept.
                seenPaths.Add(file.FilePath);

                // Check if already exists
                if (await _db.ImageAssets.AnyAsync(a => a.FilePath == file.FilePath))
                    continue;

                // When dimensions cannot be read, width and height are stored as 0.
                var dims = await _thumbnails.GetDimensionsAsync(file.FilePath);

                var asset = new ImageAsset
                {
                    FilePath = file.FilePath,
                    FileName = file.FileName,
                    Extension = file.Extension,
                    FileSize = file.FileSize,
                    Width = dims?.Width ?? 0,
                    Height = dims?.Height ?? 0,
                    CreatedAt = file.CreatedAt,
                    ModifiedAt = file.ModifiedAt,
                    IndexedAt = DateTime.UtcNow,
                    LastSeenAt = DateTime.UtcNow,
                    Status = ImageAssetStatus.Unreviewed,
                    Availability = FileAvailability.Available,
                    LibraryFolderId = folder.Id,
                };

                _db.ImageAssets.Add(asset);
                // The first save writes the row before the slower thumbnail and hash work; the
                // second save stores those results on the same tracked entity.
                await _db.SaveChangesAsync();

                // Generate thumbnail
                var thumbResult = await _thumbnails.GenerateAsync(file.FilePath, 256);
                if (thumbResult.Success)
                {
                    asset.ThumbnailPath = thumbResult.ThumbnailPath;
                }

                asset.ContentHash = await _thumbnails.ComputeContentHashAsync(file.FilePath);
                asset.PerceptualHash = await _thumbnails.ComputePerceptualHashAsync(file.FilePath);

                await _db.SaveChangesAsync();

                AddImageToGalleryIfVisible(asset);
                newCount++;
                // Gallery-wide state is refreshed every 10 new files rather than after each one;
                // 25 new files refresh after the 10th and 20th, and the finally block covers the
                // rest.
                if (newCount % 10 == 0)
                {
                    UpdateStatusText();
                    OnPropertyChanged(nameof(HasImages));
                    LuckyCommand.NotifyCanExecuteChanged();
                }
            }

            // Runs only after the scanner has finished, so seenPaths holds every file found in
            // this pass.
            var removedCount = await RemoveMissingAssetsAsync(folder.Id, seenPaths);

            folder.LastScanAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            StatusBarText = Text("Status.ScanComplete", newCount, removedCount);
            Log.Information("Scan complete: {AddedCount} added and {RemovedCount} missing removed from {Folder}", newCount, removedCount, folder.Path);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Scan failed for {Folder}", folder.Path);
            StatusBarText = Text("Status.ScanFailed", ex.Message);
        }
        finally
        {
            // Runs after success, after failure and after the early return for an unavailable
            // folder, so the scanning state is always cleared.
            IsScanning = false;
            UpdateStatusText();
            UpdateNavigationCounts();
            OnPropertyChanged(nameof(HasImages));
            LuckyCommand.NotifyCanExecuteChanged();
            NotifyPureRefCommandStateChanged();
        }
    }

    /// <summary>
    /// Deletes this folder's catalog rows whose paths were not seen and returns their count; for
    /// example, 100 rows of which 97 were seen gives 3. For each missing asset it deletes the
    /// thumbnail and removes its gallery view model and duplicate-group entries. A single save then
    /// removes all of the rows.
    /// </summary>
    private async Task<int> RemoveMissingAssetsAsync(
        int libraryFolderId,
        IReadOnlySet<string> seenPaths,
        CancellationToken cancellationToken = default)
    {
        var assetsInFolder = await _db.ImageAssets
            .Where(asset => asset.LibraryFolderId == libraryFolderId)
            .ToListAsync(cancellationToken);

        var missingAssets = assetsInFolder
            .Where(asset => !seenPaths.Contains(asset.FilePath))
            .ToList();
        if (missingAssets.Count == 0)
            return 0;

        var missingIds = missingAssets.Select(asset => asset.Id).ToHashSet();
        foreach (var asset in missingAssets)
        {
            // A failed thumbnail deletion is only logged, so the other assets and the database
            // removal still go ahead.
            try
            {
                _thumbnails.DeleteThumbnail(asset.FilePath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete thumbnail for missing image {Path}", asset.FilePath);
            }

            var imageVm = Images.FirstOrDefault(image => image.Id == asset.Id);
            if (imageVm is not null)
            {
                imageVm.ClearThumbnail();
                Images.Remove(imageVm);
            }

            RemoveImageFromDuplicateGroups(asset.Id);
        }

        // Closes the preview and clears the selection when the selected image is among the removed
        // ones.
        if (SelectedImage is not null && missingIds.Contains(SelectedImage.Id))
        {
            ShowImagePreview = false;
            ClearSelectedImages();
        }

        _db.ImageAssets.RemoveRange(missingAssets);
        await _db.SaveChangesAsync(cancellationToken);

        Log.Information("Removed {Count} missing images from the catalog", missingAssets.Count);
        return missingAssets.Count;
    }

    /// <summary>
    /// A new asset goes to the front of the gallery only when it passes the current filters, and
    /// its thumbnail load is started without being awaited.
    /// </summary>
    private void AddImageToGalleryIfVisible(ImageAsset asset)
    {
        if (!ImageMatchesCurrentGallery(asset))
            return;

        var imageVm = new ImageViewModel(asset);
        Images.Insert(0, imageVm);
        imageVm.LoadThumbnailAsync();
    }

    /// <summary>
    /// Decides in memory, without a query, whether a newly indexed asset belongs in the gallery.
    /// Search text matches case-insensitively against the file name, the path or the notes, and the
    /// favorites view rejects ratings below 4. In every view the asset is shown only when no
    /// category, include-tag or collection filter is set, because it is not compared with those
    /// filters here.
    /// </summary>
    private bool ImageMatchesCurrentGallery(ImageAsset asset)
    {
        var search = SearchText?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(search))
        {
            var query = search.ToLowerInvariant();
            var notes = asset.Notes?.ToLowerInvariant() ?? string.Empty;
            if (!asset.FileName.ToLowerInvariant().Contains(query) &&
                !asset.FilePath.ToLowerInvariant().Contains(query) &&
                !notes.Contains(query))
            {
                return false;
            }
        }

        if (SelectedNavigationItem?.Key == "favorites" && asset.Rating < 4)
            return false;

        if (SelectedNavigationItem?.Key == "without-category")
            return SelectedCategory is null && IncludeTags.Count == 0 && SelectedCollection is null;

        if (SelectedNavigationItem?.Key == "without-tags")
            return SelectedCategory is null && IncludeTags.Count == 0 && SelectedCollection is null;

        return SelectedCategory is null && IncludeTags.Count == 0 && SelectedCollection is null;
    }

    private void ClearCategoryFilter()
    {
        SelectedCategory = null;
    }

    /// <summary>
    /// _suppressFilterReload is true only while SelectedCategory is being set to null and is reset
    /// in finally even if the setter throws. Afterwards the filters are notified and one reload is
    /// queued.
    /// </summary>
    public void ClearCategorySelection()
    {
        DeselectAllCategories(Categories);
        _suppressFilterReload = true;
        try
        {
            SelectedCategory = null;
        }
        finally
        {
            _suppressFilterReload = false;
        }

        NotifyFiltersChanged();
        QueueFilterImageReloadAsync();
    }

    private void UpdateStatusText()
    {
        // The count is the number of images in the gallery, not in the database, and the category
        // wording is used only while a category is selected.
        StatusText = SelectedCategory is not null
            ? Text("Status.ImagesInCategory", Images.Count, SelectedCategory.Name)
            : Text("Status.Images", Images.Count);
    }

    private void NotifyPureRefCommandStateChanged()
    {
        OnPropertyChanged(nameof(CanOpenInPureRef));
        OnPropertyChanged(nameof(CanOpenSelectedInPureRef));
        OpenCurrentGalleryInPureRefCommand.NotifyCanExecuteChanged();
        OpenSelectedImagesInPureRefCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Recounts the navigation entries, ignoring assets flagged as deleted from the catalog.
    /// Entries 0 to 3 receive the counts for all images, those without a category, those without
    /// tags and favorites, which are ratings of 4 or more, the same threshold that
    /// ImageMatchesCurrentGallery uses. Callers do not await it, so the counts can change after it
    /// returns.
    /// </summary>
    private async void UpdateNavigationCounts()
    {
        try
        {
            var allCount = await _db.ImageAssets.CountAsync(a => !a.IsDeletedFromCatalog);
            var withoutCategoryCount = await _db.ImageAssets.CountAsync(a => !a.IsDeletedFromCatalog && !a.ImageAssetCategories.Any());
            var withoutTagsCount = await _db.ImageAssets.CountAsync(a => !a.IsDeletedFromCatalog && !a.ImageAssetTags.Any());
            var favoriteCount = await _db.ImageAssets.CountAsync(a => !a.IsDeletedFromCatalog && a.Rating >= 4);
            NavigationItems[0].Count = allCount;
            NavigationItems[1].Count = withoutCategoryCount;
            NavigationItems[2].Count = withoutTagsCount;
            NavigationItems[3].Count = favoriteCount;
        }
        catch
        {
        }
    }
}
