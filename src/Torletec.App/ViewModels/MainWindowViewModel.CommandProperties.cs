using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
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

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand OpenFoldersSettingsCommand => openFoldersSettingsCommand ??= new AsyncRelayCommand(OpenFoldersSettingsAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand OpenTagsSettingsCommand => openTagsSettingsCommand ??= new AsyncRelayCommand(OpenTagsSettingsAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand AddFolderCommand => addFolderCommand ??= new AsyncRelayCommand(AddFolderAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand ScanCommand => scanCommand ??= new AsyncRelayCommand(ScanAsync, CanScan);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand ShowInExplorerCommand => showInExplorerCommand ??= new AsyncRelayCommand(ShowInExplorerAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand RemoveFromLibraryCommand => removeFromLibraryCommand ??= new AsyncRelayCommand(RemoveFromLibraryAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand DeleteFromDiskCommand => deleteFromDiskCommand ??= new AsyncRelayCommand(DeleteFromDiskAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand ToggleFavoriteCommand => toggleFavoriteCommand ??= new AsyncRelayCommand(ToggleFavoriteAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand RecreateThumbnailCommand => recreateThumbnailCommand ??= new AsyncRelayCommand(RecreateThumbnailAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<ImageViewModel> OpenImagePreviewCommand => openImagePreviewCommand ??= new AsyncRelayCommand<ImageViewModel>(OpenImagePreviewAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand CloseImagePreviewCommand => closeImagePreviewCommand ??= new RelayCommand(CloseImagePreview);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand CreateCategoryCommand => createCategoryCommand ??= new AsyncRelayCommand(CreateCategoryAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<CategoryViewModel> RenameCategoryCommand => renameCategoryCommand ??= new AsyncRelayCommand<CategoryViewModel>(RenameCategoryAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand DeleteCategoryCommand => deleteCategoryCommand ??= new AsyncRelayCommand(DeleteCategoryAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand AssignCategoryCommand => assignCategoryCommand ??= new AsyncRelayCommand(AssignCategoryAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<CategoryViewModel> AddCategoryToSelectedImageCommand => addCategoryToSelectedImageCommand ??= new AsyncRelayCommand<CategoryViewModel>(AddCategoryToSelectedImageAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<CategoryViewModel> RemoveCategoryFromImageCommand => removeCategoryFromImageCommand ??= new AsyncRelayCommand<CategoryViewModel>(RemoveCategoryFromImageAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<string> AddTagToImageCommand => addTagToImageCommand ??= new AsyncRelayCommand<string>(AddTagToImageAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<TagViewModel> RemoveTagFromImageCommand => removeTagFromImageCommand ??= new AsyncRelayCommand<TagViewModel>(RemoveTagFromImageAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand<TagViewModel> ToggleTagIncludeCommand => toggleTagIncludeCommand ??= new RelayCommand<TagViewModel>(ToggleTagInclude);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand<TagViewModel> ToggleTagExcludeCommand => toggleTagExcludeCommand ??= new RelayCommand<TagViewModel>(ToggleTagExclude);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand ClearTagFilterCommand => clearTagFilterCommand ??= new RelayCommand(ClearTagFilter);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand OpenAdvancedSearchCommand => openAdvancedSearchCommand ??= new RelayCommand(OpenAdvancedSearch);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand CloseAdvancedSearchCommand => closeAdvancedSearchCommand ??= new RelayCommand(CloseAdvancedSearch);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand<TagViewModel> OpenAdvancedSearchWithTagCommand => openAdvancedSearchWithTagCommand ??= new RelayCommand<TagViewModel>(OpenAdvancedSearchWithTag);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand CreateCollectionCommand => createCollectionCommand ??= new AsyncRelayCommand(CreateCollectionAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<CollectionViewModel> RenameCollectionCommand => renameCollectionCommand ??= new AsyncRelayCommand<CollectionViewModel>(RenameCollectionAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand DeleteCollectionCommand => deleteCollectionCommand ??= new AsyncRelayCommand(DeleteCollectionAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<CollectionViewModel> AddToCollectionCommand => addToCollectionCommand ??= new AsyncRelayCommand<CollectionViewModel>(AddToCollectionAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<CollectionViewModel> RemoveFromCollectionCommand => removeFromCollectionCommand ??= new AsyncRelayCommand<CollectionViewModel>(RemoveFromCollectionAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand ClearCollectionFilterCommand => clearCollectionFilterCommand ??= new RelayCommand(ClearCollectionFilter);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand SaveCurrentSearchCommand => saveCurrentSearchCommand ??= new AsyncRelayCommand(SaveCurrentSearchAsync, () => HasActiveFilters);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<SavedSearchViewModel> ApplySavedSearchCommand => applySavedSearchCommand ??= new AsyncRelayCommand<SavedSearchViewModel>(ApplySavedSearchAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<SavedSearchViewModel> RenameSavedSearchCommand => renameSavedSearchCommand ??= new AsyncRelayCommand<SavedSearchViewModel>(RenameSavedSearchAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<SavedSearchViewModel> DeleteSavedSearchCommand => deleteSavedSearchCommand ??= new AsyncRelayCommand<SavedSearchViewModel>(DeleteSavedSearchAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand FindDuplicatesCommand => findDuplicatesCommand ??= new AsyncRelayCommand(FindDuplicatesAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IRelayCommand CloseDuplicatesCommand => closeDuplicatesCommand ??= new RelayCommand(CloseDuplicates);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand LuckyCommand => luckyCommand ??= new AsyncRelayCommand(LuckyAsync, () => HasImages);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand CheckUpdatesCommand => checkUpdatesCommand ??= new AsyncRelayCommand(CheckUpdatesAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand OpenCurrentGalleryInPureRefCommand => openCurrentGalleryInPureRefCommand ??= new AsyncRelayCommand(OpenCurrentGalleryInPureRefAsync, () => CanOpenInPureRef);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand OpenSelectedImagesInPureRefCommand => openSelectedImagesInPureRefCommand ??= new AsyncRelayCommand(OpenSelectedImagesInPureRefAsync, () => CanOpenSelectedInPureRef);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
    public IAsyncRelayCommand<ImageViewModel> DeleteDuplicateCommand => deleteDuplicateCommand ??= new AsyncRelayCommand<ImageViewModel>(DeleteDuplicateAsync);

    [ExcludeFromCodeCoverage]
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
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
