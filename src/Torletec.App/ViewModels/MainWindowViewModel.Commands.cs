/*
 * Carries out the main window's selection, image and organisation commands. Most image commands
 * work on GetTargetImages, which gives the multi-selection or else the single SelectedImage. They
 * look up each target's tracked entity with FindAsync, change it, and write everything with a
 * single SaveChangesAsync. After saving they update the bound collections, counts and status text.
 * Category and tag link changes also flag a pending filter reload when a membership filter is
 * active, while tag filter toggles reload the image list straight away.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Torletec.Core.Entities;
using Torletec.Core.Enums;
using Serilog;

namespace Torletec.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Extends the selection from SelectedImage to the clicked image within the list that holds
    /// both. It returns false, and changes nothing, when there is no anchor or either image is
    /// missing from that list.
    /// </summary>
    private bool TrySelectImageRange(ImageViewModel image)
    {
        if (SelectedImage is null)
        {
            return false;
        }

        // An image may sit in the main grid or in a duplicate group, and both ends of the range
        // must come from the same list.
        var source = GetSelectionSource(image);
        if (source is null)
        {
            return false;
        }

        var selectedIndex = source.IndexOf(SelectedImage);
        var clickedIndex = source.IndexOf(image);
        if (selectedIndex < 0 || clickedIndex < 0)
        {
            return false;
        }

        // Indices are put in ascending order so the loop runs the same way in both directions. For
        // example, with the anchor at 7 and the click at 3, indices 3 through 7 are selected,
        // which is five images.
        if (selectedIndex > clickedIndex)
        {
            (selectedIndex, clickedIndex) = (clickedIndex, selectedIndex);
        }

        // ClearSelectedImages also nulls SelectedImage, so it is assigned again below and the
        // clicked image becomes the new anchor.
        ClearSelectedImages();

        for (var index = selectedIndex; index <= clickedIndex; index++)
        {
            var rangeImage = source[index];
            rangeImage.IsSelected = true;
            SelectedImages.Add(rangeImage);
        }

        SelectedImage = image;
        UpdateSelectionProperties();
        return true;
    }

    /// <summary>
    /// Gives the main Images list when it holds the image, otherwise the first duplicate group that
    /// holds it, otherwise null.
    /// </summary>
    private IList<ImageViewModel>? GetSelectionSource(ImageViewModel image)
    {
        if (Images.Contains(image))
        {
            return Images;
        }

        return DuplicateGroups
            .Select(group => group.Images)
            .FirstOrDefault(images => images.Contains(image));
    }

    private void ClearSelectedImages()
    {
        // Each view model's IsSelected flag is reset before the collection is emptied; otherwise
        // the dropped images would stay marked as selected.
        foreach (var selected in SelectedImages)
        {
            selected.IsSelected = false;
        }

        SelectedImages.Clear();
        SelectedImage = null;
        UpdateSelectionProperties();
    }

    /// <summary>
    /// Returns a new list, so callers can change SelectedImages while looping over the targets. It
    /// is empty when nothing is selected.
    /// </summary>
    private List<ImageViewModel> GetTargetImages()
    {
        if (SelectedImages.Count > 0)
        {
            return SelectedImages.ToList();
        }

        return SelectedImage is null ? [] : [SelectedImage];
    }

    /// <summary>
    /// Raises change notifications for the derived selection properties and re-checks the PureRef
    /// command's CanExecute. Call it after any change to SelectedImages or SelectedImage.
    /// </summary>
    private void UpdateSelectionProperties()
    {
        OnPropertyChanged(nameof(SelectedImageCount));
        OnPropertyChanged(nameof(HasImageSelection));
        OnPropertyChanged(nameof(HasMultipleImagesSelected));
        OnPropertyChanged(nameof(SelectedImageIsFavorite));
        OnPropertyChanged(nameof(CanOpenSelectedInPureRef));
        OpenSelectedImagesInPureRefCommand.NotifyCanExecuteChanged();
    }

    private async Task RemoveFromLibraryAsync()
    {
        var targets = GetTargetImages();
        if (targets.Count == 0)
        {
            return;
        }

        foreach (var target in targets)
        {
            // Images with no catalog row are left in the view. The file on disk is not touched;
            // only the IsDeletedFromCatalog flag is set.
            var image = await _db.ImageAssets.FindAsync(target.Id);
            if (image is not null)
            {
                image.IsDeletedFromCatalog = true;
                Images.Remove(target);
                RemoveImageFromDuplicateGroups(target.Id);
            }
        }

        await _db.SaveChangesAsync();
        ShowImagePreview = false;
        ClearSelectedImages();
        UpdateStatusText();
        StatusBarText = Text("Status.RemovedFromLibrary", targets.Count);
    }

    private async Task DeleteFromDiskAsync()
    {
        var targets = GetTargetImages();
        if (targets.Count == 0)
        {
            return;
        }

        var movedCount = 0;
        var missingCount = 0;
        var failedCount = 0;

        // Each target ends in one of three ways. If the file exists and goes to the trash, it
        // counts as moved. If the file is already gone, it counts as missing but is still removed
        // from the catalog. If the file exists but the move fails, it counts as failed and stays
        // in the view with its row unchanged.
        foreach (var target in targets)
        {
            var fileExists = _platform.FileExists(target.FilePath);
            // The && short-circuits, so MoveToTrashAsync runs only for files that exist.
            var moved = fileExists && await _platform.MoveToTrashAsync(target.FilePath);

            if (fileExists && !moved)
            {
                failedCount++;
                continue;
            }

            var image = await _db.ImageAssets.FindAsync(target.Id);
            if (image is not null)
            {
                image.Availability = fileExists ? FileAvailability.MovedToTrash : FileAvailability.Missing;
                image.IsDeletedFromCatalog = true;
            }

            Images.Remove(target);
            RemoveImageFromDuplicateGroups(target.Id);

            if (fileExists)
            {
                movedCount++;
            }
            else
            {
                missingCount++;
            }
        }

        await _db.SaveChangesAsync();
        ShowImagePreview = false;
        ClearSelectedImages();
        UpdateStatusText();
        // For example, five targets with three moved, one missing and one failed give
        // completedCount 4, and the failure message is used.
        var completedCount = movedCount + missingCount;
        StatusBarText = failedCount == 0
            ? Text("Status.DeletedFromDisk", completedCount, movedCount, missingCount)
            : Text("Status.DeletedFromDiskWithFailures", completedCount, targets.Count, movedCount, missingCount, failedCount);
    }

    private async Task ToggleFavoriteAsync()
    {
        var targets = GetTargetImages();
        if (targets.Count == 0)
        {
            return;
        }

        // Setting favourite is all-or-nothing. If every target is already a favourite, all drop to
        // rating 0; otherwise all get rating 5, including those that already were favourites.
        var newRating = targets.All(image => image.IsFavorite) ? 0 : 5;
        foreach (var target in targets)
        {
            var image = await _db.ImageAssets.FindAsync(target.Id);
            if (image is not null)
            {
                image.Rating = newRating;
                target.UpdateRating(newRating);
            }
        }

        await _db.SaveChangesAsync();
        UpdateSelectionProperties();
        UpdateNavigationCounts();
        // newRating is only 0 or 5, so this branch runs when favourites are removed while the
        // favourites view is shown. The affected images leave the grid and the selection, and the
        // anchor moves to the last image still selected.
        if (SelectedNavigationItem?.Key == "favorites" && newRating < 4)
        {
            foreach (var target in targets)
            {
                Images.Remove(target);
                SelectedImages.Remove(target);
                target.IsSelected = false;
            }

            SelectedImage = SelectedImages.LastOrDefault();
            UpdateSelectionProperties();
        }

        StatusBarText = newRating >= 4
            ? Text("Status.AddedToFavorites", targets.Count)
            : Text("Status.RemovedFromFavorites", targets.Count);
    }

    private async Task RecreateThumbnailAsync()
    {
        var targets = GetTargetImages();
        if (targets.Count == 0)
        {
            return;
        }

        var recreatedCount = 0;
        var failedCount = 0;

        foreach (var target in targets)
        {
            var asset = await _db.ImageAssets.FindAsync(target.Id);
            // A target with no catalog row or no file counts as failed, and its existing thumbnail
            // is left in place.
            if (asset is null || !_platform.FileExists(target.FilePath))
            {
                failedCount++;
                continue;
            }

            try
            {
                // The cached thumbnail is cleared from the view model and from the thumbnail store
                // first, so GenerateAsync writes a new one. The 256 passed to it is the requested
                // size.
                target.ClearThumbnail();
                _thumbnails.DeleteThumbnail(target.FilePath);

                var result = await _thumbnails.GenerateAsync(target.FilePath, 256);
                if (!result.Success)
                {
                    asset.LastError = result.Error;
                    failedCount++;
                    continue;
                }

                asset.ThumbnailPath = result.ThumbnailPath;
                // A null width or height from the generator keeps the stored value.
                asset.Width = result.Width ?? asset.Width;
                asset.Height = result.Height ?? asset.Height;
                asset.LastError = null;

                await target.LoadThumbnailAsync();
                recreatedCount++;
            }
            catch (Exception ex)
            {
                // The error is stored on the entity so that the save after the loop persists it
                // along with the successful updates.
                asset.LastError = ex.Message;
                failedCount++;
                Log.Warning(ex, "Failed to recreate thumbnail for {Path}", target.FilePath);
            }
        }

        // A single save covers every target, including the LastError values written for failures.
        await _db.SaveChangesAsync();
        StatusBarText = failedCount == 0
            ? Text("Status.ThumbnailsRecreated", recreatedCount)
            : Text("Status.ThumbnailsRecreatedWithFailures", recreatedCount, failedCount);
    }

    private async Task OpenImagePreviewAsync(ImageViewModel image)
    {
        if (image is null)
        {
            return;
        }

        SelectedImage = image;
        // The full-resolution image is loaded before the overlay is shown.
        await image.LoadFullImageAsync();
        ShowImagePreview = true;
    }

    private void CloseImagePreview()
    {
        ShowImagePreview = false;
    }

    private async Task CreateCategoryAsync()
    {
        // The new category becomes a child of the selected category, or a root category when
        // nothing is selected.
        var category = new Category
        {
            Name = Text("Status.NewCategory"),
            ParentId = SelectedCategory?.Id,
            CreatedAt = DateTime.UtcNow
        };

        _db.Categories.Add(category);
        // The entity is saved before the view model is built and the Id is logged, so both reflect
        // the stored row.
        await _db.SaveChangesAsync();

        var vm = new CategoryViewModel(category);
        if (SelectedCategory is not null)
        {
            SelectedCategory.Children.Add(vm);
            SelectedCategory.IsExpanded = true;
        }
        else
        {
            Categories.Add(vm);
        }
        // AllCategoriesFlat is kept alongside the tree, so every add or remove in the tree has to
        // be mirrored here.
        AllCategoriesFlat.Add(vm);

        // Starts inline renaming and selects the new node. Because of this, another create
        // straight away nests under it.
        vm.IsEditing = true;
        SelectedCategory = vm;
        Log.Information("Created category: {Id}", category.Id);
    }

    private async Task RenameCategoryAsync(CategoryViewModel category)
    {
        if (category is null)
        {
            return;
        }

        var entity = await _db.Categories.FindAsync(category.Id);
        if (entity is null)
        {
            return;
        }

        // The edited name comes from the view model, through its binding, and is copied to the
        // entity. If the row is missing, the node stays in editing mode.
        entity.Name = category.Name;
        await _db.SaveChangesAsync();
        category.IsEditing = false;
        Log.Information("Renamed category {Id} to {Name}", category.Id, category.Name);
    }

    private async Task DeleteCategoryAsync()
    {
        if (SelectedCategory is null)
        {
            return;
        }
        
        var category = await _db.Categories.FindAsync(SelectedCategory.Id);
        if (category is null)
        {
            return;
        }

        // The database deletes the category's subtree with it, so the flat list drops all of it.
        var deletedIds = GetCategoryTreeIds(SelectedCategory).ToHashSet();
        foreach (var deleted in AllCategoriesFlat.Where(c => deletedIds.Contains(c.Id)).ToList())
            AllCategoriesFlat.Remove(deleted);

        // The node is removed from its parent's Children, or from the root collection when
        // FindCategoryParent finds no parent.
        var parent = FindCategoryParent(Categories, SelectedCategory);
        if (parent is not null)
        {
            parent.Children.Remove(SelectedCategory);
        }
        else
        {
            Categories.Remove(SelectedCategory);
        }

        _db.Categories.Remove(category);
        await _db.SaveChangesAsync();
        Log.Information("Deleted category: {Id}", category.Id);
        // SelectedCategory is used as the node to remove throughout this method and is cleared
        // only after the save.
        SelectedCategory = null;
    }

    private async Task AssignCategoryAsync()
    {
        if (!HasImageSelection || SelectedCategory is null)
        {
            return;
        }

        // Uses the sidebar's SelectedCategory, while AddCategoryToSelectedImageAsync takes the
        // category as an argument; both share the same replace logic.
        await SetSelectedImageCategoryAsync(SelectedCategory);
    }

    private async Task AddCategoryToSelectedImageAsync(CategoryViewModel category)
    {
        if (!HasImageSelection || category is null)
        {
            return;
        }

        await SetSelectedImageCategoryAsync(category);
    }

    /// <summary>
    /// This replaces categories rather than adding one. Every target ends up linked only to the
    /// given category. For example, with three images where one has categories A and B, assigning C
    /// removes the A and B links and adds three C links.
    /// </summary>
    private async Task SetSelectedImageCategoryAsync(CategoryViewModel category)
    {
        var targets = GetTargetImages();
        if (targets.Count == 0)
        {
            return;
        }

        var targetIds = targets.Select(image => image.Id).ToList();
        var existingLinks = await _db.ImageAssetCategories
            .Where(ic => targetIds.Contains(ic.ImageAssetId))
            .ToListAsync();

        // Nothing is done only when a single image already has exactly this one category. With
        // several targets, the links are always rebuilt.
        if (targets.Count == 1 && existingLinks.Count == 1 && existingLinks[0].CategoryId == category.Id)
        {
            StatusBarText = Text("Status.AlreadyAssigned", category.Name);
            return;
        }

        _db.ImageAssetCategories.RemoveRange(existingLinks);
        foreach (var imageId in targetIds)
        {
            _db.ImageAssetCategories.Add(new ImageAssetCategory
            {
                ImageAssetId = imageId,
                CategoryId = category.Id
            });
        }

        await _db.SaveChangesAsync();
        SelectedImageCategories.Clear();
        // The selected-image category panel is filled only for a single target and stays empty for
        // a multi-selection.
        if (targets.Count == 1)
        {
            SelectedImageCategories.Add(category);
        }
        await UpdateCategoryCountsAsync();
        UpdateNavigationCounts();
        // Changed membership can change which images match an active category filter, so a reload
        // is flagged.
        MarkSelectionFilterReloadPendingIf(IsCategoryMembershipFilterActive());
        StatusBarText = Text("Status.AssignedToCategory", targets.Count, category.Name);
        Log.Information("Assigned {Count} image(s) to category {CategoryId}", targets.Count, category.Id);
    }

    private async Task RemoveCategoryFromImageAsync(CategoryViewModel category)
    {
        var targets = GetTargetImages();
        if (targets.Count == 0 || category is null)
        {
            return;
        }

        var targetIds = targets.Select(image => image.Id).ToList();
        // Only links to this category are removed; other categories on the targets stay.
        var links = await _db.ImageAssetCategories
            .Where(ic => targetIds.Contains(ic.ImageAssetId) && ic.CategoryId == category.Id)
            .ToListAsync();
        if (links.Count == 0)
        {
            return;
        }

        _db.ImageAssetCategories.RemoveRange(links);
        await _db.SaveChangesAsync();
        SelectedImageCategories.Remove(category);
        await UpdateCategoryCountsAsync();
        UpdateNavigationCounts();
        MarkSelectionFilterReloadPendingIf(IsCategoryMembershipFilterActive());
        // Reports links.Count, which can be lower than the number of targets when some of them
        // were not in the category.
        StatusBarText = Text("Status.RemovedCategory", category.Name, links.Count);
    }

    private async Task AddTagToImageAsync(string tagName)
    {
        var targets = GetTargetImages();
        if (targets.Count == 0 || string.IsNullOrWhiteSpace(tagName))
        {
            return;
        }

        // Tags are matched on the trimmed, lower-cased name, so " Sky " and "sky" resolve to the
        // same tag. A new tag keeps the trimmed original casing as its Name.
        var normalizedName = tagName.Trim().ToLowerInvariant();
        var tag = await _db.Tags.FirstOrDefaultAsync(t => t.NormalizedName == normalizedName);
        if (tag is null)
        {
            tag = new Tag
            {
                Name = tagName.Trim(),
                NormalizedName = normalizedName,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _db.Tags.Add(tag);
            // A new tag is saved right away so it has an Id for the links created below.
            await _db.SaveChangesAsync();

            AllTags.Add(new TagViewModel(tag));
        }

        var targetIds = targets.Select(image => image.Id).ToList();
        // Targets that already carry the tag are skipped, so no duplicate links are added.
        var existingIds = (await _db.ImageAssetTags
                .Where(it => targetIds.Contains(it.ImageAssetId) && it.TagId == tag.Id)
                .Select(it => it.ImageAssetId)
                .ToListAsync())
            .ToHashSet();
        var addedCount = 0;
        foreach (var imageId in targetIds)
        {
            if (existingIds.Contains(imageId))
            {
                continue;
            }

            _db.ImageAssetTags.Add(new ImageAssetTag
            {
                ImageAssetId = imageId,
                TagId = tag.Id
            });
            addedCount++;
        }

        if (addedCount == 0)
        {
            return;
        }

        // UsageCount rises by the number of new links only. For example, four targets with one
        // already tagged add 3.
        tag.UsageCount += addedCount;
        tag.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        // Falls back to a new view model when the tag is not in AllTags.
        var vm = AllTags.FirstOrDefault(t => t.Id == tag.Id) ?? new TagViewModel(tag);
        vm.UpdateUsageCount(tag.UsageCount);

        if (!SelectedImageTags.Any(t => t.Id == tag.Id))
        {
            SelectedImageTags.Add(vm);
        }

        TagSearchText = string.Empty;
        UpdateNavigationCounts();
        await UpdateAvailableTagsAsync();
        MarkSelectionFilterReloadPendingIf(IsTagMembershipFilterActive());
        StatusBarText = Text("Status.AddedTagToImages", tag.Name, addedCount);
        Log.Information("Added tag {TagId} to {Count} image(s)", tag.Id, addedCount);
    }

    private async Task RemoveTagFromImageAsync(TagViewModel tag)
    {
        var targets = GetTargetImages();
        if (targets.Count == 0 || tag is null)
        {
            return;
        }

        var targetIds = targets.Select(image => image.Id).ToList();
        var links = await _db.ImageAssetTags
            .Where(it => targetIds.Contains(it.ImageAssetId) && it.TagId == tag.Id)
            .ToListAsync();
        if (links.Count == 0)
        {
            return;
        }

        _db.ImageAssetTags.RemoveRange(links);

        var tagEntity = await _db.Tags.FindAsync(tag.Id);
        if (tagEntity is not null)
        {
            // The decrement is clamped at zero. For example, a usage of 2 with 3 links removed
            // gives 0.
            tagEntity.UsageCount = Math.Max(0, tagEntity.UsageCount - links.Count);
            tagEntity.UpdatedAt = DateTime.UtcNow;
            tag.UpdateUsageCount(tagEntity.UsageCount);
        }

        await _db.SaveChangesAsync();
        SelectedImageTags.Remove(tag);
        UpdateNavigationCounts();
        await UpdateAvailableTagsAsync();
        MarkSelectionFilterReloadPendingIf(IsTagMembershipFilterActive());
        StatusBarText = Text("Status.RemovedTagFromImages", tag.Name, links.Count);
    }

    /// <summary>
    /// Tag filters work as a tri-state. FilterState is true when the tag is in IncludeTags, false
    /// when it is in ExcludeTags, and null when it is in neither. A tag is first taken out of the
    /// opposite list, so clicking include on an excluded tag moves it straight to include, and
    /// clicking it again clears it.
    /// </summary>
    private void ToggleTagInclude(TagViewModel tag)
    {
        if (tag is null)
        {
            return;
        }

        if (ExcludeTags.Contains(tag))
        {
            ExcludeTags.Remove(tag);
        }

        if (IncludeTags.Contains(tag))
        {
            IncludeTags.Remove(tag);
            tag.FilterState = null;
        }
        else
        {
            IncludeTags.Add(tag);
            tag.FilterState = true;
        }

        NotifyFiltersChanged();
        LoadImagesAsync();
    }

    /// <summary>
    /// Mirrors ToggleTagInclude with the two lists swapped, so an included tag moves to exclude.
    /// </summary>
    private void ToggleTagExclude(TagViewModel tag)
    {
        if (tag is null)
        {
            return;
        }

        if (IncludeTags.Contains(tag))
        {
            IncludeTags.Remove(tag);
        }

        if (ExcludeTags.Contains(tag))
        {
            ExcludeTags.Remove(tag);
            tag.FilterState = null;
        }
        else
        {
            ExcludeTags.Add(tag);
            tag.FilterState = false;
        }

        NotifyFiltersChanged();
        LoadImagesAsync();
    }

    private void ClearTagFilter()
    {
        // FilterState is reset before the lists are cleared, while the tags can still be reached
        // through them.
        foreach (var tag in IncludeTags.Concat(ExcludeTags))
        {
            tag.FilterState = null;
        }

        IncludeTags.Clear();
        ExcludeTags.Clear();
        NotifyFiltersChanged();
        LoadImagesAsync();
    }

    private void OpenAdvancedSearch()
    {
        ShowAdvancedSearch = true;
    }

    private void CloseAdvancedSearch()
    {
        ShowAdvancedSearch = false;

        // The flag stays true while ClearAllFilters runs and is reset in finally even if that call
        // throws. Code that checks the flag skips its reloads meanwhile, and a single notify and
        // reload follow.
        _suppressFilterReload = true;
        try
        {
            ClearAllFilters();
        }
        finally
        {
            _suppressFilterReload = false;
        }

        NotifyFiltersChanged();
        LoadImagesAsync();
    }

    private void OpenAdvancedSearchWithTag(TagViewModel tag)
    {
        ShowAdvancedSearch = true;

        // The panel always opens, but the list is reloaded only when the tag is not yet included.
        // An excluded tag is switched to included.
        if (tag is not null && !IncludeTags.Contains(tag))
        {
            if (ExcludeTags.Contains(tag))
            {
                ExcludeTags.Remove(tag);
            }
            
            IncludeTags.Add(tag);
            tag.FilterState = true;
            NotifyFiltersChanged();
            _ = LoadImagesAsync();
        }
    }

    private async Task CreateCollectionAsync()
    {
        var collection = new Collection
        {
            Name = Text("Status.NewCollection"),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.Collections.Add(collection);
        await _db.SaveChangesAsync();

        // Starts in editing mode so the default name can be renamed inline straight away.
        var vm = new CollectionViewModel(collection) { IsEditing = true };
        Collections.Add(vm);
        SelectedCollection = vm;
        Log.Information("Created collection: {Id}", collection.Id);
    }

    private async Task RenameCollectionAsync(CollectionViewModel collection)
    {
        if (collection is null)
        {
            return;
        }

        var entity = await _db.Collections.FindAsync(collection.Id);
        if (entity is null)
        {
            return;
        }

        // Like categories, the name comes from the edited view model. A missing row leaves the
        // collection in editing mode.
        entity.Name = collection.Name;
        entity.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        collection.IsEditing = false;
        Log.Information("Renamed collection {Id} to {Name}", collection.Id, collection.Name);
    }

    private async Task DeleteCollectionAsync()
    {
        if (SelectedCollection is null)
        {
            return;
        }

        var collection = await _db.Collections.FindAsync(SelectedCollection.Id);
        if (collection is null)
        {
            return;
        }

        // The view model leaves the sidebar before the save, and SelectedCollection is cleared
        // only after it.
        Collections.Remove(SelectedCollection);
        _db.Collections.Remove(collection);
        await _db.SaveChangesAsync();
        Log.Information("Deleted collection: {Id}", collection.Id);
        SelectedCollection = null;
    }
}
