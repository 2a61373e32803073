/*
 * Loads the catalog from the database into the view model's observable collections and keeps those
 * collections current. LoadDataAsync fills library folders, the category tree, tags, collections,
 * saved searches and the filtered gallery at startup. BackgroundScanAsync indexes new files from
 * enabled library folders and then refreshes counts and status. The remaining methods rebuild the
 * gallery from the current filters, look up the tags, categories and collections of the target
 * images, delete duplicates, filter tag suggestions and switch the UI language. Every database
 * access goes through the one shared _db context, and each loader clears its target collection
 * before refilling it.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torletec.Core.Entities;
using Torletec.Core.Enums;
using Torletec.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Torletec.Data;
using Serilog;

namespace Torletec.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Scans each enabled library folder with the scanner and catalogues files not yet in the
    /// database. For each folder it then passes the paths it saw to RemoveMissingAssetsAsync and
    /// stamps LastScanAt. _isBackgroundScanning stays true for the whole run, and the finally block
    /// resets it even when a cancelled token makes an awaited call throw.
    /// </summary>
    private async Task BackgroundScanAsync(CancellationToken cancellationToken)
    {
        _isBackgroundScanning = true;
        try
        {
            var folders = await _db.LibraryFolders.Where(f => f.IsEnabled).ToListAsync(cancellationToken);
            var totalNew = 0;
            var totalRemoved = 0;

            foreach (var folder in folders)
            {
                // Checking the token here ends the folder loop quietly; an already-cancelled token
                // passed to the awaited EF calls could throw instead.
                if (cancellationToken.IsCancellationRequested) break;
                // A folder whose path does not exist is skipped completely, so neither the
                // missing-file removal nor LastScanAt runs for it.
                if (!_platform.DirectoryExists(folder.Path)) continue;
                var extensions = IScannerService.DefaultExtensions;
                // Paths are recorded case-insensitively and include files that are already
                // catalogued, so the removal step counts them as present.
                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                await foreach (var file in _scanner.ScanAsync(folder.Path, folder.IncludeSubfolders, extensions, cancellationToken: cancellationToken))
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    seenPaths.Add(file.FilePath);
                    // A file whose exact path is already stored is only recorded in seenPaths and
                    // is not indexed again.
                    if (await _db.ImageAssets.AnyAsync(a => a.FilePath == file.FilePath, cancellationToken)) continue;
                    // If no dimensions can be read, the null result leaves Width and Height at 0
                    // instead of failing the file.
                    var dims = await _thumbnails.GetDimensionsAsync(file.FilePath);
                    var asset = new ImageAsset
                    {
                        FilePath = file.FilePath, FileName = file.FileName, Extension = file.Extension,
                        FileSize = file.FileSize, Width = dims?.Width ?? 0, Height = dims?.Height ?? 0,
                        CreatedAt = file.CreatedAt, ModifiedAt = file.ModifiedAt,
                        IndexedAt = DateTime.UtcNow, LastSeenAt = DateTime.UtcNow,
                        Status = ImageAssetStatus.Indexed, Availability = FileAvailability.Available,
                        LibraryFolderId = folder.Id
                    };
                    _db.ImageAssets.Add(asset);
                    // The row is saved before the slower thumbnail and hash work; the second save
                    // writes those fields through the same tracked entity.
                    await _db.SaveChangesAsync(cancellationToken);
                    var thumb = await _thumbnails.GenerateAsync(file.FilePath);
                    // A failed thumbnail leaves ThumbnailPath unset, but the asset stays
                    // catalogued and still gets its hashes.
                    if (thumb.Success) asset.ThumbnailPath = thumb.ThumbnailPath;
                    asset.ContentHash = await _thumbnails.ComputeContentHashAsync(file.FilePath);
                    asset.PerceptualHash = await _thumbnails.ComputePerceptualHashAsync(file.FilePath);
                    await _db.SaveChangesAsync(cancellationToken);
                    AddImageToGalleryIfVisible(asset);
                    totalNew++;
                }

                totalRemoved += await RemoveMissingAssetsAsync(folder.Id, seenPaths, cancellationToken);
                folder.LastScanAt = DateTime.UtcNow;
                await _db.SaveChangesAsync(cancellationToken);
            }

            // The UI is refreshed only when something changed; for example, 3 new files and none
            // removed produce the status text with 3 and 0.
            if (totalNew > 0 || totalRemoved > 0)
            {
                UpdateStatusText(); UpdateNavigationCounts(); OnPropertyChanged(nameof(HasImages)); LuckyCommand.NotifyCanExecuteChanged();
                StatusBarText = Text("Status.BackgroundScanComplete", totalNew, totalRemoved);
                Log.Information("Background scan complete: {AddedCount} added, {RemovedCount} missing removed", totalNew, totalRemoved);
            }
        }
        finally
        {
            _isBackgroundScanning = false;
        }
    }
    
    /// <summary>
    /// Does nothing when no localization service is present. Otherwise CurrentLanguage is set only
    /// after the service has switched, so dependent text is rebuilt in the new language.
    /// </summary>
    public void SetLanguage(string language)
    {
        if (_localization == null)
            return;
        
        _localization.SetLanguage(language);
        CurrentLanguage = language;
        UpdateNavigationItemNames();
        OnPropertyChanged(nameof(UpdateButtonText));
        Log.Information("Language changed to {Language}", language);
    }
    
    /// <summary>
    /// Relies on the first four NavigationItems being the built-in entries in this order; a list
    /// shorter than four would throw when indexed.
    /// </summary>
    private void UpdateNavigationItemNames()
    {
        if (_localization == null)
            return;

        NavigationItems[0].Name = _localization.GetString("Nav.AllImages");
        NavigationItems[1].Name = _localization.GetString("Nav.WithoutCategory");
        NavigationItems[2].Name = _localization.GetString("Nav.WithoutTags");
        NavigationItems[3].Name = _localization.GetString("Nav.Favorites");
    }

    /// <summary>
    /// Moves an existing duplicate's file to the trash. If that move fails, it reports the failure
    /// and changes nothing else. If the file is already gone, the catalog row is marked Missing
    /// instead of Deleted. The row is kept but flagged IsDeletedFromCatalog, which LoadImagesAsync
    /// filters out. The image is then removed from duplicate groups, the gallery and the selection.
    /// </summary>
    private async Task DeleteDuplicateAsync(ImageViewModel? image)
    {
        if (image is null)
        {
            return;
        }

        var fileExists = _platform.FileExists(image.FilePath);
        var deleted = fileExists && await _platform.MoveToTrashAsync(image.FilePath);
        if (fileExists && !deleted)
        {
            StatusBarText = Text("Status.FailedToDeleteFile");
            return;
        }

        var asset = await _db.ImageAssets.FindAsync(image.Id);
        if (asset is not null)
        {
            asset.Availability = fileExists ? FileAvailability.Deleted : FileAvailability.Missing;
            asset.IsDeletedFromCatalog = true;
            await _db.SaveChangesAsync();
        }

        RemoveImageFromDuplicateGroups(image.Id);

        var galleryImage = Images.FirstOrDefault(i => i.Id == image.Id);
        if (galleryImage is not null)
        {
            Images.Remove(galleryImage);
        }

        // This removal matches by reference; the lookup below also catches a different
        // ImageViewModel instance with the same Id, such as the gallery's copy.
        if (SelectedImages.Remove(image))
        {
            image.IsSelected = false;
        }

        var selectedDuplicate = SelectedImages.FirstOrDefault(selected => selected.Id == image.Id);
        if (selectedDuplicate is not null)
        {
            SelectedImages.Remove(selectedDuplicate);
            selectedDuplicate.IsSelected = false;
        }

        if (SelectedImage?.Id == image.Id)
        {
            // Focus falls back to the most recently added remaining selection, or to null when
            // nothing is left selected.
            SelectedImage = SelectedImages.LastOrDefault();
        }
        UpdateSelectionProperties();
        StatusBarText = fileExists ? Text("Status.DuplicateDeleted") : Text("Status.MissingDuplicateRemoved");
    }

    /// <summary>
    /// Iterates a snapshot so groups can be removed during the loop. Any group left with one image
    /// or none is dropped, including groups that never contained the image.
    /// </summary>
    private void RemoveImageFromDuplicateGroups(int imageId)
    {
        foreach (var group in DuplicateGroups.ToList())
        {
            var image = group.Images.FirstOrDefault(image => image.Id == imageId);
            if (image is not null)
            {
                group.Images.Remove(image);
            }

            if (group.Images.Count <= 1)
            {
                DuplicateGroups.Remove(group);
            }
        }
    }

    /// <summary>
    /// Case-insensitive substring match on tag names, limited to the 10 most used. A blank search
    /// leaves the suggestion list empty.
    /// </summary>
    private void UpdateFilteredTags()
    {
        FilteredTags.Clear();
        if (string.IsNullOrWhiteSpace(TagSearchText)) return;
        var search = TagSearchText.ToLowerInvariant();
        foreach (var tag in AllTags.Where(t => t.Name.ToLowerInvariant().Contains(search)).OrderByDescending(t => t.UsageCount).Take(10))
            FilteredTags.Add(tag);
    }
    
    /// <summary>
    /// Any exception is logged and not rethrown, so the steps after the failing one are skipped.
    /// LibraryFolders is appended to without clearing, unlike the other loaders.
    /// </summary>
    private async Task LoadDataAsync()
    {
        try
        {
            var libraryFolders = await _db.LibraryFolders.ToListAsync();
            foreach (var folder in libraryFolders)
                LibraryFolders.Add(new LibraryFolderViewModel(folder));
            
            await LoadCategoriesAsync();
            await LoadTagsAsync();
            await LoadCollectionsAsync();
            await LoadSavedSearchesAsync();
            await LoadImagesAsync();
            UpdateNavigationCounts();
        }
        catch (Exception ex) { Log.Error(ex, "Failed to load data"); }
    }
    
    /// <summary>
    /// The id lookup lets a child attach to its parent regardless of the order in which rows
    /// arrive. A category whose parent id is not found becomes a root. The name ordering carries
    /// over into each level of the tree.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        Categories.Clear();
        AllCategoriesFlat.Clear();
        var categories = await _db.Categories.OrderBy(c => c.Name).ToListAsync();
        var lookup = categories.ToDictionary(c => c.Id, c => new CategoryViewModel(c));
        
        foreach (var category in categories)
        {
            var viewModel = lookup[category.Id];
            AllCategoriesFlat.Add(viewModel);
            
            if (category.ParentId is { } parentId && lookup.TryGetValue(parentId, out var parent))
                parent.Children.Add(viewModel);
            else
                Categories.Add(viewModel);
        }
        
        await UpdateCategoryCountsAsync();
    }
    
    /// <summary>
    /// Each node's Count is its own assignments plus those of all its descendants; for example, a
    /// parent with 2 own images and children with 3 and 1 shows 6.
    /// </summary>
    private void UpdateCategoryCountsRecursive(ObservableCollection<CategoryViewModel> categories, Dictionary<int, int> counts)
    {
        foreach (var category in categories)
        {
            category.Count = GetCategoryTreeCount(category, counts);
            UpdateCategoryCountsRecursive(category.Children, counts);
        }
    }

    private int GetCategoryTreeCount(CategoryViewModel category, Dictionary<int, int> counts)
    {
        var count = counts.TryGetValue(category.Id, out var own) ? own : 0;
        foreach (var child in category.Children)
            count += GetCategoryTreeCount(child, counts);
        return count;
    }

    /// <summary>
    /// Depth-first search for the node whose Children contain target; returns null for a root or
    /// for a category that is not in the tree.
    /// </summary>
    private CategoryViewModel? FindCategoryParent(ObservableCollection<CategoryViewModel> categories, CategoryViewModel target)
    {
        foreach (var category in categories)
        {
            if (category.Children.Contains(target))
                return category;

            var found = FindCategoryParent(category.Children, target);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Tags are ordered by usage, most used first, with ties broken by name.
    /// </summary>
    private async Task LoadTagsAsync()
    {
        AllTags.Clear();
        var tags = await _db.Tags.OrderByDescending(t => t.UsageCount).ThenBy(t => t.Name).ToListAsync();
        foreach (var tag in tags)
            AllTags.Add(new TagViewModel(tag));
    }
    
    private async Task LoadCollectionsAsync()
    {
        Collections.Clear();
        var collections = await _db.Collections.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
        foreach (var collection in collections)
            Collections.Add(new CollectionViewModel(collection));
        await UpdateCollectionCountsAsync();
    }
    
    private async Task LoadSavedSearchesAsync()
    {
        SavedSearches.Clear();
        var searches = await _db.SavedSearches.OrderBy(s => s.Name).ToListAsync();
        foreach (var search in searches)
            SavedSearches.Add(new SavedSearchViewModel(search));
    }
    
    /// <summary>
    /// Lists every collection that holds at least one of the target images. Ids that have no
    /// matching entry in Collections are skipped.
    /// </summary>
    private async Task LoadSelectedImageCollectionsAsync()
    {
        SelectedImageCollections.Clear();
        var targetImages = GetTargetImages();
        if (targetImages.Count == 0)
            return;

        var targetIds = targetImages.Select(image => image.Id).ToList();
        var collectionIds = await _db.ImageAssetCollections
            .Where(ic => targetIds.Contains(ic.ImageAssetId))
            .Select(ic => ic.CollectionId)
            .Distinct()
            .ToListAsync();

        foreach (var colId in collectionIds)
        {
            var col = Collections.FirstOrDefault(c => c.Id == colId);
            if (col != null)
                SelectedImageCollections.Add(col);
        }
    }
    
    private async Task LoadSelectedImageTagsAsync()
    {
        SelectedImageTags.Clear();
        var targetImages = GetTargetImages();
        if (targetImages.Count == 0)
            return;

        var targetIds = targetImages.Select(image => image.Id).ToList();
        var tagIds = await _db.ImageAssetTags
            .Where(it => targetIds.Contains(it.ImageAssetId))
            .Select(it => it.TagId)
            .Distinct()
            .ToListAsync();
        foreach (var tagId in tagIds)
        {
            var tag = AllTags.FirstOrDefault(t => t.Id == tagId);
            if (tag != null)
                SelectedImageTags.Add(tag);
        }
    }

    /// <summary>
    /// Uses the recursive search because Categories holds only the root nodes, while assignments
    /// may point at nested categories.
    /// </summary>
    private async Task LoadSelectedImageCategoriesAsync()
    {
        SelectedImageCategories.Clear();
        var targetImages = GetTargetImages();
        if (targetImages.Count == 0)
            return;

        var targetIds = targetImages.Select(image => image.Id).ToList();
        var categoryIds = await _db.ImageAssetCategories
            .Where(ic => targetIds.Contains(ic.ImageAssetId))
            .Select(ic => ic.CategoryId)
            .Distinct()
            .ToListAsync();

        foreach (var categoryId in categoryIds)
        {
            var category = FindCategoryById(Categories, categoryId);
            if (category != null)
                SelectedImageCategories.Add(category);
        }
    }
    
    private CategoryViewModel? FindCategoryById(ObservableCollection<CategoryViewModel> categories, int id)
    {
        foreach (var cat in categories)
        {
            if (cat.Id == id)
                return cat;
            var child = FindCategoryById(cat.Children, id);
            if (child != null)
                return child;
        }
        return null;
    }
    
    /// <summary>
    /// Rebuilds the gallery from the current filters, which are all combined with AND. The initial
    /// yield lets the caller continue before the query runs.
    /// </summary>
    private async Task LoadImagesAsync()
    {
        await Task.Yield();
        if (HasImageSelection)
            ClearSelectedImages();

        Images.Clear();
        IQueryable<ImageAsset> query = _db.ImageAssets.Where(a => !a.IsDeletedFromCatalog);
        
        // The ToLower calls in the query are translated by EF into the SQL, so matching on file
        // name, path and notes ignores case.
        var normalizedSearchText = SearchText?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(normalizedSearchText))
        {
            var normalizedSearch = normalizedSearchText.ToLowerInvariant();
            query = query.Where(a => a.FileName.ToLower().Contains(normalizedSearch) 
                || a.FilePath.ToLower().Contains(normalizedSearch) 
                || (a.Notes != null && a.Notes.ToLower().Contains(normalizedSearch)));
        }
        
        if (SelectedNavigationItem?.Key == "without-category")
        {
            query = query.Where(a => !a.ImageAssetCategories.Any());
        }
        else if (SelectedNavigationItem?.Key == "without-tags")
        {
            query = query.Where(a => !a.ImageAssetTags.Any());
        }
        else if (SelectedNavigationItem?.Key == "favorites")
        {
            // Favorites means a rating of 4 or higher.
            query = query.Where(a => a.Rating >= 4);
        }

        if (SelectedCategory is not null)
        {
            // Matches images assigned to any id returned by GetCategoryTreeIds for the selected
            // category.
            var categoryIds = GetCategoryTreeIds(SelectedCategory).ToList();
            query = query.Where(a => a.ImageAssetCategories.Any(ic => categoryIds.Contains(ic.CategoryId)));
        }

        foreach (var includeTag in IncludeTags)
        {
            // Each included tag adds its own condition, so an image must carry every included tag;
            // each excluded tag removes images that carry it.
            var tagId = includeTag.Id;
            query = query.Where(a => a.ImageAssetTags.Any(it => it.TagId == tagId));
        }

        foreach (var excludeTag in ExcludeTags)
        {
            var tagId = excludeTag.Id;
            query = query.Where(a => !a.ImageAssetTags.Any(it => it.TagId == tagId));
        }
        
        if (SelectedCollection is not null)
        {
            var collectionId = SelectedCollection.Id;
            query = query.Where(a => a.ImageAssetCollections.Any(ic => ic.CollectionId == collectionId));
        }
        
        // Only the 1000 most recently indexed matches are loaded.
        var images = await query.OrderByDescending(a => a.IndexedAt).Take(1000).ToListAsync();
        var added = 0;
        foreach (var image in images)
        {
            var viewModel = new ImageViewModel(image);
            Images.Add(viewModel);
            // The thumbnail load is not awaited, so entries appear before their thumbnails arrive.
            viewModel.LoadThumbnailAsync();
            added++;
            // Yields after every 50 entries so other work can run in between; 1000 images give 20
            // yields.
            if (added % 50 == 0)
            {
                await Task.Yield();
            }
        }

        UpdateStatusText();
        OnPropertyChanged(nameof(HasImages));
        NotifyPureRefCommandStateChanged();
        LuckyCommand.NotifyCanExecuteChanged();
        await UpdateAvailableTagsAsync();
    }
}
