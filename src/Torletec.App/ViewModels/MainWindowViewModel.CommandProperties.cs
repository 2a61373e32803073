using System;
using System.Text.Json;
using Torletec.App.Services;
using Torletec.Core.Models;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Torletec.Data;
using Torletec.Imaging;
using Torletec.Platform;
using Serilog;
using Torletec.Scanner;

namespace Torletec.App.ViewModels;

public partial class MainWindowViewModel
{
    partial void OnSelectedNavigationItemChanged(NavigationItemViewModel value)
    {
        NotifyFiltersChanged();
        if (_suppressFilterReload)
            return;
        _ = LoadImagesAsync();
    }

    partial void OnSelectedImageChanged(ImageViewModel value)
    {
        _ = LoadSelectedImageTagsAsync();
        _ = LoadSelectedImageCategoriesAsync();
        _ = LoadSelectedImageCollectionsAsync();
        UpdateSelectionProperties();
    }

    partial void OnSelectedCategoryChanged(CategoryViewModel value)
    {
        DeselectAllCategories(Categories);
        if (value is not null)
            value.IsSelected = true;
        NotifyFiltersChanged();
        if (_suppressFilterReload)
            return;
        QueueFilterImageReloadAsync();
    }

    partial void OnSelectedCollectionChanged(CollectionViewModel value)
    {
        foreach (var c in Collections)
            c.IsSelected = false;

        if (value is not null)
            value.IsSelected = true;
        NotifyFiltersChanged();
        if (_suppressFilterReload)
            return;
        QueueFilterImageReloadAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        NotifyFiltersChanged();
        if (_suppressFilterReload)
            return;
        _ = LoadImagesAsync();
    }

    partial void OnIsScanningChanged(bool value)
    {
        NotifyPureRefCommandStateChanged();
        ScanCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsFindingDuplicatesChanged(bool value)
    {
        NotifyPureRefCommandStateChanged();
    }

    partial void OnTagSearchTextChanged(string value)
    {
        UpdateFilteredTags();
    }

    public IAsyncRelayCommand OpenFoldersSettingsCommand => openFoldersSettingsCommand ??= new AsyncRelayCommand(OpenFoldersSettingsAsync);

    public IAsyncRelayCommand OpenTagsSettingsCommand => openTagsSettingsCommand ??= new AsyncRelayCommand(OpenTagsSettingsAsync);

    public IAsyncRelayCommand AddFolderCommand => addFolderCommand ??= new AsyncRelayCommand(AddFolderAsync);

    public IAsyncRelayCommand ScanCommand => scanCommand ??= new AsyncRelayCommand(ScanAsync, CanScan);

    public IAsyncRelayCommand ShowInExplorerCommand => showInExplorerCommand ??= new AsyncRelayCommand(ShowInExplorerAsync);

    public IAsyncRelayCommand RemoveFromLibraryCommand => removeFromLibraryCommand ??= new AsyncRelayCommand(RemoveFromLibraryAsync);

    public IAsyncRelayCommand DeleteFromDiskCommand => deleteFromDiskCommand ??= new AsyncRelayCommand(DeleteFromDiskAsync);

    public IAsyncRelayCommand ToggleFavoriteCommand => toggleFavoriteCommand ??= new AsyncRelayCommand(ToggleFavoriteAsync);

    public IAsyncRelayCommand RecreateThumbnailCommand => recreateThumbnailCommand ??= new AsyncRelayCommand(RecreateThumbnailAsync);

    public IAsyncRelayCommand<ImageViewModel> OpenImagePreviewCommand => openImagePreviewCommand ??= new AsyncRelayCommand<ImageViewModel>(OpenImagePreviewAsync);

    public IRelayCommand CloseImagePreviewCommand => closeImagePreviewCommand ??= new RelayCommand(CloseImagePreview);

    public IAsyncRelayCommand CreateCategoryCommand => createCategoryCommand ??= new AsyncRelayCommand(CreateCategoryAsync);

    public IAsyncRelayCommand<CategoryViewModel> RenameCategoryCommand => renameCategoryCommand ??= new AsyncRelayCommand<CategoryViewModel>(RenameCategoryAsync);

    public IAsyncRelayCommand DeleteCategoryCommand => deleteCategoryCommand ??= new AsyncRelayCommand(DeleteCategoryAsync);

    public IAsyncRelayCommand AssignCategoryCommand => assignCategoryCommand ??= new AsyncRelayCommand(AssignCategoryAsync);

    public IAsyncRelayCommand<CategoryViewModel> AddCategoryToSelectedImageCommand => addCategoryToSelectedImageCommand ??= new AsyncRelayCommand<CategoryViewModel>(AddCategoryToSelectedImageAsync);

    public IAsyncRelayCommand<CategoryViewModel> RemoveCategoryFromImageCommand => removeCategoryFromImageCommand ??= new AsyncRelayCommand<CategoryViewModel>(RemoveCategoryFromImageAsync);

    public IAsyncRelayCommand<string> AddTagToImageCommand => addTagToImageCommand ??= new AsyncRelayCommand<string>(AddTagToImageAsync);

    public IAsyncRelayCommand<TagViewModel> RemoveTagFromImageCommand => removeTagFromImageCommand ??= new AsyncRelayCommand<TagViewModel>(RemoveTagFromImageAsync);

    public IRelayCommand<TagViewModel> ToggleTagIncludeCommand => toggleTagIncludeCommand ??= new RelayCommand<TagViewModel>(ToggleTagInclude);

    public IRelayCommand<TagViewModel> ToggleTagExcludeCommand => toggleTagExcludeCommand ??= new RelayCommand<TagViewModel>(ToggleTagExclude);

    public IRelayCommand ClearTagFilterCommand => clearTagFilterCommand ??= new RelayCommand(ClearTagFilter);

    public IRelayCommand OpenAdvancedSearchCommand => openAdvancedSearchCommand ??= new RelayCommand(OpenAdvancedSearch);

    public IRelayCommand CloseAdvancedSearchCommand => closeAdvancedSearchCommand ??= new RelayCommand(CloseAdvancedSearch);

    public IRelayCommand<TagViewModel> OpenAdvancedSearchWithTagCommand => openAdvancedSearchWithTagCommand ??= new RelayCommand<TagViewModel>(OpenAdvancedSearchWithTag);

    public IAsyncRelayCommand CreateCollectionCommand => createCollectionCommand ??= new AsyncRelayCommand(CreateCollectionAsync);

    public IAsyncRelayCommand<CollectionViewModel> RenameCollectionCommand => renameCollectionCommand ??= new AsyncRelayCommand<CollectionViewModel>(RenameCollectionAsync);

    public IAsyncRelayCommand DeleteCollectionCommand => deleteCollectionCommand ??= new AsyncRelayCommand(DeleteCollectionAsync);

    public IAsyncRelayCommand<CollectionViewModel> AddToCollectionCommand => addToCollectionCommand ??= new AsyncRelayCommand<CollectionViewModel>(AddToCollectionAsync);

    public IAsyncRelayCommand<CollectionViewModel> RemoveFromCollectionCommand => removeFromCollectionCommand ??= new AsyncRelayCommand<CollectionViewModel>(RemoveFromCollectionAsync);

    public IRelayCommand ClearCollectionFilterCommand => clearCollectionFilterCommand ??= new RelayCommand(ClearCollectionFilter);

    public IAsyncRelayCommand SaveCurrentSearchCommand => saveCurrentSearchCommand ??= new AsyncRelayCommand(SaveCurrentSearchAsync, () => HasActiveFilters);

    public IAsyncRelayCommand<SavedSearchViewModel> ApplySavedSearchCommand => applySavedSearchCommand ??= new AsyncRelayCommand<SavedSearchViewModel>(ApplySavedSearchAsync);

    public IAsyncRelayCommand<SavedSearchViewModel> RenameSavedSearchCommand => renameSavedSearchCommand ??= new AsyncRelayCommand<SavedSearchViewModel>(RenameSavedSearchAsync);

    public IAsyncRelayCommand<SavedSearchViewModel> DeleteSavedSearchCommand => deleteSavedSearchCommand ??= new AsyncRelayCommand<SavedSearchViewModel>(DeleteSavedSearchAsync);

    public IAsyncRelayCommand FindDuplicatesCommand => findDuplicatesCommand ??= new AsyncRelayCommand(FindDuplicatesAsync);

    public IRelayCommand CloseDuplicatesCommand => closeDuplicatesCommand ??= new RelayCommand(CloseDuplicates);

    public IAsyncRelayCommand LuckyCommand => luckyCommand ??= new AsyncRelayCommand(LuckyAsync, () => HasImages);

    public IAsyncRelayCommand CheckUpdatesCommand => checkUpdatesCommand ??= new AsyncRelayCommand(CheckUpdatesAsync);

    public IAsyncRelayCommand OpenCurrentGalleryInPureRefCommand => openCurrentGalleryInPureRefCommand ??= new AsyncRelayCommand(OpenCurrentGalleryInPureRefAsync, () => CanOpenInPureRef);

    public IAsyncRelayCommand OpenSelectedImagesInPureRefCommand => openSelectedImagesInPureRefCommand ??= new AsyncRelayCommand(OpenSelectedImagesInPureRefAsync, () => CanOpenSelectedInPureRef);

    public IAsyncRelayCommand<ImageViewModel> DeleteDuplicateCommand => deleteDuplicateCommand ??= new AsyncRelayCommand<ImageViewModel>(DeleteDuplicateAsync);

    public IRelayCommand ClearCategoryFilterCommand => clearCategoryFilterCommand ??= new RelayCommand(ClearCategoryFilter);

    // Backing fields of the command properties above.
    private IAsyncRelayCommand? openFoldersSettingsCommand;
    private IAsyncRelayCommand? openTagsSettingsCommand;
    private IAsyncRelayCommand? addFolderCommand;
    private IAsyncRelayCommand? scanCommand;
    private IAsyncRelayCommand? showInExplorerCommand;
    private IAsyncRelayCommand? removeFromLibraryCommand;
    private IAsyncRelayCommand? deleteFromDiskCommand;
    private IAsyncRelayCommand? toggleFavoriteCommand;
    private IAsyncRelayCommand? recreateThumbnailCommand;
    private IAsyncRelayCommand<ImageViewModel>? openImagePreviewCommand;
    private IRelayCommand? closeImagePreviewCommand;
    private IAsyncRelayCommand? createCategoryCommand;
    private IAsyncRelayCommand<CategoryViewModel>? renameCategoryCommand;
    private IAsyncRelayCommand? deleteCategoryCommand;
    private IAsyncRelayCommand? assignCategoryCommand;
    private IAsyncRelayCommand<CategoryViewModel>? addCategoryToSelectedImageCommand;
    private IAsyncRelayCommand<CategoryViewModel>? removeCategoryFromImageCommand;
    private IAsyncRelayCommand<string>? addTagToImageCommand;
    private IAsyncRelayCommand<TagViewModel>? removeTagFromImageCommand;
    private IRelayCommand<TagViewModel>? toggleTagIncludeCommand;
    private IRelayCommand<TagViewModel>? toggleTagExcludeCommand;
    private IRelayCommand? clearTagFilterCommand;
    private IRelayCommand? openAdvancedSearchCommand;
    private IRelayCommand? closeAdvancedSearchCommand;
    private IRelayCommand<TagViewModel>? openAdvancedSearchWithTagCommand;
    private IAsyncRelayCommand? createCollectionCommand;
    private IAsyncRelayCommand<CollectionViewModel>? renameCollectionCommand;
    private IAsyncRelayCommand? deleteCollectionCommand;
    private IAsyncRelayCommand<CollectionViewModel>? addToCollectionCommand;
    private IAsyncRelayCommand<CollectionViewModel>? removeFromCollectionCommand;
    private IRelayCommand? clearCollectionFilterCommand;
    private IAsyncRelayCommand? saveCurrentSearchCommand;
    private IAsyncRelayCommand<SavedSearchViewModel>? applySavedSearchCommand;
    private IAsyncRelayCommand<SavedSearchViewModel>? renameSavedSearchCommand;
    private IAsyncRelayCommand<SavedSearchViewModel>? deleteSavedSearchCommand;
    private IAsyncRelayCommand? findDuplicatesCommand;
    private IRelayCommand? closeDuplicatesCommand;
    private IAsyncRelayCommand? luckyCommand;
    private IAsyncRelayCommand? checkUpdatesCommand;
    private IAsyncRelayCommand? openCurrentGalleryInPureRefCommand;
    private IAsyncRelayCommand? openSelectedImagesInPureRefCommand;
    private IAsyncRelayCommand<ImageViewModel>? deleteDuplicateCommand;
    private IRelayCommand? clearCategoryFilterCommand;

    /// <summary>
    /// Opens the gallery's images whose files still exist.
    /// </summary>
    private Task OpenCurrentGalleryInPureRefAsync() =>
        OpenPathsInPureRefAsync(Images.Select(image => image.FilePath).Where(_platform!.FileExists).ToList());

    /// <summary>
    /// Opens the selected images (the focused one when nothing is multi-selected) whose files still
    /// exist.
    /// </summary>
    private Task OpenSelectedImagesInPureRefAsync() =>
        OpenPathsInPureRefAsync(GetTargetImages().Select(image => image.FilePath).Where(_platform!.FileExists).ToList());

    private static readonly TimeSpan BackgroundInitialScanDelay = TimeSpan.FromSeconds(10);
}
