/*
 * Implements the main window's collection membership, filter reloads, saved searches, duplicate
 * finding, update checks, launching an external image viewer and the periodic background scan.
 * Persistent changes go through the shared _db context and are then mirrored into observable
 * collections and StatusBarText. Saved searches round-trip the live filter state through
 * SearchQuery: BuildCurrentSearchQuery captures it, and ApplySavedSearchAsync replays it behind
 * _suppressFilterReload before one explicit reload. Updating is spread over repeated
 * CheckUpdatesAsync calls that move from checking to downloading to applying, using the
 * _availableUpdate and _preparedUpdate fields. Background scanning is owned by _backgroundScanCts,
 * which is null when no loop runs.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Torletec.App.Views;
using Torletec.Core.Entities;
using Torletec.Core.Interfaces;
using Torletec.Data;
using Serilog;
using Velopack;

namespace Torletec.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Links the target images to the collection, skipping images already linked so no duplicate
    /// join rows are created.
    /// </summary>
    private async Task AddToCollectionAsync(CollectionViewModel? collection)
    {
        var targetImages = GetTargetImages();
        if (targetImages.Count == 0 || collection is null)
        {
            return;
        }

        // One query fetches the existing links for all targets. For example, with targets 1, 2, 3
        // and 2 already in the collection, only 1 and 3 are added and addedCount ends at 2.
        var targetIds = targetImages.Select(image => image.Id).ToList();
        var existingLinkIds = (await _db.ImageAssetCollections
            .Where(ic => targetIds.Contains(ic.ImageAssetId) && ic.CollectionId == collection.Id)
            .Select(ic => ic.ImageAssetId)
            .ToListAsync())
            .ToHashSet();

        var addedCount = 0;
        foreach (var imageId in targetIds)
        {
            if (existingLinkIds.Contains(imageId))
            {
                continue;
            }

            _db.ImageAssetCollections.Add(new ImageAssetCollection
            {
                ImageAssetId = imageId,
                CollectionId = collection.Id
            });
            addedCount++;
        }

        // When every target was already linked, nothing is saved and the status text is left
        // unchanged.
        if (addedCount == 0)
        {
            return;
        }

        await _db.SaveChangesAsync();

        // The collection is added to SelectedImageCollections only when it is absent, so repeating
        // the add does not duplicate it in that list.
        if (!SelectedImageCollections.Any(c => c.Id == collection.Id))
        {
            SelectedImageCollections.Add(collection);
        }
        await UpdateCollectionCountsAsync();
        StatusBarText = Text("Status.AddedToCollection", addedCount, collection.Name);
        Log.Information("Added {Count} image(s) to collection {CollectionId}", addedCount, collection.Id);
    }

    /// <summary>
    /// Deletes the join rows between the target images and the collection. When none of the targets
    /// belong to it, the method returns before saving.
    /// </summary>
    private async Task RemoveFromCollectionAsync(CollectionViewModel? collection)
    {
        var targetImages = GetTargetImages();
        if (targetImages.Count == 0 || collection is null)
        {
            return;
        }

        var targetIds = targetImages.Select(image => image.Id).ToList();
        var links = await _db.ImageAssetCollections
            .Where(ic => targetIds.Contains(ic.ImageAssetId) && ic.CollectionId == collection.Id)
            .ToListAsync();

        if (links.Count == 0)
        {
            return;
        }

        _db.ImageAssetCollections.RemoveRange(links);
        await _db.SaveChangesAsync();

        SelectedImageCollections.Remove(collection);
        await UpdateCollectionCountsAsync();
        // The count reported is the number of join rows removed, which can be smaller than the
        // number of target images.
        StatusBarText = Text("Status.RemovedFromCollection", links.Count, collection.Name);
    }

    private void ClearCollectionFilter()
    {
        SelectedCollection = null;
    }

    /// <summary>
    /// Debounces filter-driven reloads. Each call cancels the previous pending wait, so three calls
    /// within 75 ms lead to one LoadImagesAsync, made by the last call.
    /// </summary>
    private async Task QueueFilterImageReloadAsync()
    {
        _filterReloadCts?.Cancel();
        _filterReloadCts = new CancellationTokenSource();
        var token = _filterReloadCts.Token;
        try
        {
            await Task.Delay(75, token);
            // The check covers a cancellation that lands as the delay completes. An
            // OperationCanceledException thrown during the delay is swallowed by the catch below.
            if (token.IsCancellationRequested)
            {
                return;
            }
            await LoadImagesAsync();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs a reload deferred by MarkSelectionFilterReloadPendingIf. It does nothing when no reload
    /// is pending.
    /// </summary>
    public async Task CommitPendingSelectionFilterReloadAsync()
    {
        if (!_hasPendingSelectionFilterReload)
        {
            return;
        }

        // The flag is cleared before loading, so a request marked while LoadImagesAsync runs stays
        // pending for the next commit.
        _hasPendingSelectionFilterReload = false;
        await LoadImagesAsync();
    }

    private void MarkSelectionFilterReloadPendingIf(bool shouldReload)
    {
        if (shouldReload)
        {
            _hasPendingSelectionFilterReload = true;
        }
    }

    /// <summary>
    /// True when the image list depends on category membership, either through the
    /// "without-category" navigation item or through a selected category.
    /// </summary>
    private bool IsCategoryMembershipFilterActive()
    {
        return SelectedNavigationItem?.Key == "without-category" || SelectedCategory is not null;
    }

    /// <summary>
    /// True when the image list depends on tags, through the "without-tags" navigation item or any
    /// include or exclude tag.
    /// </summary>
    private bool IsTagMembershipFilterActive()
    {
        return SelectedNavigationItem?.Key == "without-tags" || IncludeTags.Count > 0 || ExcludeTags.Count > 0;
    }

    /// <summary>
    /// Persists the current filters as a new saved search with a placeholder localized name.
    /// SaveChangesAsync runs before the view model is built, so savedSearch.Id is already assigned.
    /// </summary>
    private async Task SaveCurrentSearchAsync()
    {
        var query = BuildCurrentSearchQuery();
        var savedSearch = new SavedSearch
        {
            Name = Text("Status.NewSearch"),
            QueryJson = query.ToJson(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.SavedSearches.Add(savedSearch);
        await _db.SaveChangesAsync();

        // The entry starts with IsEditing true; RenameSavedSearchAsync clears it after storing the
        // name the user types.
        var viewModel = new SavedSearchViewModel(savedSearch)
        {
            IsEditing = true
        };

        SavedSearches.Add(viewModel);
        StatusBarText = Text("Status.SearchSaved");
        Log.Information("Saved search: {Id}", savedSearch.Id);
    }

    /// <summary>
    /// Replaces all current filters with those stored in the saved search. A null entry or an
    /// unreadable query leaves the filters untouched.
    /// </summary>
    private async Task ApplySavedSearchAsync(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        var query = savedSearch.GetQuery();
        if (query is null)
        {
            return;
        }

        // The flag stays set while the filter properties are reassigned, and the finally block
        // resets it even if restoring throws. One reload and one change notification follow
        // afterwards.
        _suppressFilterReload = true;
        try
        {
            ClearAllFilters();

            SearchText = query.SearchText ?? string.Empty;

            // A navigation key with no matching item yields null, which leaves navigation cleared.
            if (!string.IsNullOrEmpty(query.NavigationKey))
            {
                SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.Key == query.NavigationKey);
            }

            if (query.CategoryId.HasValue)
            {
                SelectedCategory = FindCategoryById(Categories, query.CategoryId.Value);
            }

            if (query.CollectionId.HasValue)
            {
                SelectedCollection = Collections.FirstOrDefault(c => c.Id == query.CollectionId.Value);
            }

            // Tag ids missing from AllTags are dropped without notice. FilterState true marks an
            // included tag and false an excluded one.
            foreach (var tagId in query.IncludeTagIds)
            {
                var tag = AllTags.FirstOrDefault(t => t.Id == tagId);
                if (tag is not null)
                {
                    IncludeTags.Add(tag);
                    tag.FilterState = true;
                }
            }

            foreach (var tagId in query.ExcludeTagIds)
            {
                var tag = AllTags.FirstOrDefault(t => t.Id == tagId);
                if (tag is not null)
                {
                    ExcludeTags.Add(tag);
                    tag.FilterState = false;
                }
            }
        }
        finally
        {
            _suppressFilterReload = false;
        }

        NotifyFiltersChanged();
        await LoadImagesAsync();
        StatusBarText = Text("Status.AppliedSearch", savedSearch.Name);
    }

    /// <summary>
    /// Writes the edited Name of the view model to the stored entity and ends editing. When the
    /// entity no longer exists, IsEditing stays set.
    /// </summary>
    private async Task RenameSavedSearchAsync(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        var entity = await _db.SavedSearches.FindAsync(savedSearch.Id);
        if (entity is null)
        {
            return;
        }

        entity.Name = savedSearch.Name;
        entity.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        savedSearch.IsEditing = false;
        Log.Information("Renamed saved search {Id} to {Name}", savedSearch.Id, savedSearch.Name);
    }

    /// <summary>
    /// The entry leaves the visible list only when its entity is still found in the database.
    /// </summary>
    private async Task DeleteSavedSearchAsync(SavedSearchViewModel? savedSearch)
    {
        if (savedSearch is null)
        {
            return;
        }

        var entity = await _db.SavedSearches.FindAsync(savedSearch.Id);
        if (entity is null)
        {
            return;
        }

        SavedSearches.Remove(savedSearch);
        _db.SavedSearches.Remove(entity);
        await _db.SaveChangesAsync();
        Log.Information("Deleted saved search: {Id}", savedSearch.Id);
    }

    /// <summary>
    /// Whitespace-only search text is stored as null, and other text is trimmed, so "  cat " is
    /// saved as "cat".
    /// </summary>
    private SearchQuery BuildCurrentSearchQuery()
    {
        return new SearchQuery
        {
            SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
            NavigationKey = SelectedNavigationItem?.Key,
            CategoryId = SelectedCategory?.Id,
            CollectionId = SelectedCollection?.Id,
            IncludeTagIds = IncludeTags.Select(t => t.Id).ToList(),
            ExcludeTagIds = ExcludeTags.Select(t => t.Id).ToList()
        };
    }

    /// <summary>
    /// Resets every filter. Tag FilterState is cleared before the lists are emptied, because
    /// afterwards the previously filtered tags can no longer be reached through them.
    /// </summary>
    private void ClearAllFilters()
    {
        SearchText = string.Empty;
        SelectedNavigationItem = null;
        SelectedCategory = null;
        SelectedCollection = null;
        foreach (var tag in IncludeTags.Concat(ExcludeTags))
        {
            tag.FilterState = null;
        }
        IncludeTags.Clear();
        ExcludeTags.Clear();
    }

    /// <summary>
    /// Raises change notifications for the derived filter properties and re-evaluates whether the
    /// save command can run.
    /// </summary>
    private void NotifyFiltersChanged()
    {
        OnPropertyChanged(nameof(HasTagFilter));
        OnPropertyChanged(nameof(HasActiveFilters));
        SaveCurrentSearchCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Loads every asset not deleted from the catalog, groups them off the UI thread and shows the
    /// groups in the duplicates view. Any failure is logged and shown in the status bar, and
    /// IsFindingDuplicates is reset in every case.
    /// </summary>
    private async Task FindDuplicatesAsync()
    {
        IsFindingDuplicates = true;
        StatusBarText = Text("Status.FindingDuplicates");
        DuplicateGroups.Clear();

        try
        {
            var assets = await _db.ImageAssets
                .Where(a => !a.IsDeletedFromCatalog)
                .ToListAsync();

            var groups = await Task.Run(() => FindDuplicateGroups(assets));

            foreach (var group in groups)
            {
                var groupVM = new DuplicateGroupViewModel(group.Hash, group.IsExact, Text("Duplicates.Exact"), Text("Duplicates.Similar"));
                foreach (var asset in group.Assets)
                {
                    var imageVM = new ImageViewModel(asset);
                    groupVM.Images.Add(imageVM);
                    // Thumbnails load fire-and-forget, so groups appear before their images finish
                    // loading.
                    _ = imageVM.LoadThumbnailAsync();
                }
                DuplicateGroups.Add(groupVM);
            }

            ShowDuplicates = true;
            StatusBarText = Text("Status.FoundDuplicateGroups", DuplicateGroups.Count);
            Log.Information("Found {Count} duplicate groups", DuplicateGroups.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to find duplicates");
            StatusBarText = Text("Status.Error", ex.Message);
        }
        finally
        {
            IsFindingDuplicates = false;
        }
    }

    /// <summary>
    /// Returns exact groups, meaning two or more assets with the same non-empty ContentHash,
    /// followed by similar groups found by comparing perceptual hashes pairwise, which is quadratic
    /// in the number of hashed assets.
    /// </summary>
    private List<DuplicateSearchResult> FindDuplicateGroups(List<ImageAsset> assets)
    {
        var groups = new List<DuplicateSearchResult>();

        // Group by exact hash first
        var hashGroups = assets
            .Where(a => !string.IsNullOrEmpty(a.ContentHash))
            .GroupBy(a => a.ContentHash)
            .Where(g => g.Count() > 1);

        foreach (var hashGroup in hashGroups)
        {
            groups.Add(new DuplicateSearchResult(
                hashGroup.Key!,
                IsExact: true,
                hashGroup.ToList()
            ));
        }

        // Then find perceptual duplicates
        var assetsWithPHash = assets
            .Where(a => !string.IsNullOrEmpty(a.PerceptualHash) && !string.IsNullOrEmpty(a.ContentHash))
            .ToList();

        // An asset joins at most one similar group: once placed, it is skipped both as a seed and
        // as a candidate. Grouping depends on list order, since an asset within distance 5 of two
        // seeds lands with whichever seed comes first. Of an exact group only its first asset
        // takes part, so its copies are not reported again as similar.
        var processed = new HashSet<int>(groups.SelectMany(g => g.Assets.Skip(1)).Select(a => a.Id));

        // Example: A and B share a content hash and form an exact group, and only B is marked
        // processed. If C is within distance 5 of A, the loop then yields the similar group {A,
        // C}.
        foreach (var asset in assetsWithPHash)
        {
            if (processed.Contains(asset.Id))
                continue;

            var similar = assetsWithPHash
                .Where(a => a.Id != asset.Id && !processed.Contains(a.Id))
                .Where(a => _thumbnails.GetHashDistance(asset.PerceptualHash!, a.PerceptualHash!) <= 5)
                .ToList();

            // An asset with no close match forms no group and stays unprocessed, so a later seed
            // can still take it as a candidate.
            if (similar.Count > 0)
            {
                var group = new List<ImageAsset> { asset };
                processed.Add(asset.Id);

                foreach (var s in similar)
                {
                    group.Add(s);
                    processed.Add(s.Id);
                }

                groups.Add(new DuplicateSearchResult(
                    asset.PerceptualHash!,
                    IsExact: false,
                    group
                ));
            }
        }

        return groups;
    }

    /// <summary>
    /// Hides the duplicates view and drops the groups it showed.
    /// </summary>
    private void CloseDuplicates()
    {
        ShowDuplicates = false;
        DuplicateGroups.Clear();
    }

    private async Task LuckyAsync()
    {
        if (Images.Count == 0)
        {
            return;
        }

        // Next returns an index from 0 to Count − 1, so any loaded image can be chosen.
        var index = Random.Shared.Next(Images.Count);
        await OpenImagePreviewAsync(Images[index]);
    }

    /// <summary>
    /// Works as a step per call. The first call only checks and reports; a later call downloads if
    /// needed and then applies the update and restarts, unless scanning or duplicate search is
    /// busy.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        try
        {
            // The Velopack manager is created once and reused by later calls.
            _updateManager ??= new UpdateManager("https://updates.example/torletec/");

            if (!_updateManager.IsInstalled)
            {
                StatusBarText = Text("Status.UpdateNotInstalled");
                return;
            }

            if (_availableUpdate is null && _preparedUpdate is null)
            {
                // An update already downloaded and waiting for a restart is used in place of a new
                // network check.
                _preparedUpdate = _updateManager.UpdatePendingRestart;

                if (_preparedUpdate is null)
                {
                    StatusBarText = Text("Status.CheckingUpdates");
                    _availableUpdate = await _updateManager.CheckForUpdatesAsync();
                }

                if (_availableUpdate is null && _preparedUpdate is null)
                {
                    StatusBarText = Text("Status.UpdateCurrent");
                    return;
                }

                _updateAvailable = true;
                OnPropertyChanged(nameof(UpdateButtonText));
                // The version shown comes from the pending update when there is one, and otherwise
                // from the full release found by the check.
                StatusBarText = Text("Status.UpdateAvailable", _preparedUpdate?.Version ?? _availableUpdate!.TargetFullRelease.Version);
                return;
            }

            if (_preparedUpdate is null)
            {
                StatusBarText = Text("Status.UpdateDownloading", 0);

                await _updateManager.DownloadUpdatesAsync(_availableUpdate!, progress =>
                {
                    // Progress reports are posted to the UI thread before StatusBarText is
                    // changed.
                    Dispatcher.UIThread.Post(() => StatusBarText = Text("Status.UpdateDownloading", progress));
                });

                _preparedUpdate = _availableUpdate!.TargetFullRelease;
            }

            // The downloaded update stays in _preparedUpdate, so once the work ends the next call
            // goes straight to applying it.
            if (IsScanning || _isBackgroundScanning || IsFindingDuplicates)
            {
                StatusBarText = Text("Status.UpdateWaitForWork");
                return;
            }

            // Background scanning is stopped and window state is saved before the process is
            // replaced by the restart.
            StopBackgroundScanning();

            if (App.Services.GetService<Window>() is MainWindow mainWindow)
            {
                mainWindow.SaveStateForUpdate();
            }

            _updateManager.ApplyUpdatesAndRestart(_preparedUpdate);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update failed");
            StatusBarText = Text("Status.UpdateFailed", ex.Message);

            // When the failure came after scanning was stopped, the background loop is restarted.
            if (_backgroundScanCts is null)
            {
                StartBackgroundScanning();
            }
        }
    }

    /// <summary>
    /// Opens as many of the given paths as fit under PureRefCommandLengthLimit in a single load
    /// command in the external viewer, and reports how many were left out.
    /// </summary>
    private async Task OpenPathsInPureRefAsync(IReadOnlyList<string> existingPaths)
    {
        if (existingPaths.Count == 0)
        {
            StatusBarText = Text("Status.PureRefNoImages");
            return;
        }

        var selectedPaths = new List<string>();
        var skippedByLimit = 0;
        var commandLength = "load;".Length;
        foreach (var path in existingPaths)
        {
            var escapedPath = EscapePureRefPath(path);
            // A separating comma is counted for every path after the first. With "a,b" escaped to
            // "a,,b": 5 + 4 = 9, then "cd" gives 9 + 2 + 1 = 12. A path that exceeds the limit is
            // skipped, but later shorter paths are still tried.
            var nextLength = commandLength + escapedPath.Length + (selectedPaths.Count > 0 ? 1 : 0);
            if (nextLength > PureRefCommandLengthLimit)
            {
                skippedByLimit++;
                continue;
            }

            selectedPaths.Add(path);
            commandLength = nextLength;
        }

        if (selectedPaths.Count == 0)
        {
            StatusBarText = Text("Status.PureRefTooManyPaths");
            return;
        }

        var opened = await TryStartPureRefAsync(selectedPaths);

        if (!opened)
        {
            // When no known location starts the viewer, the user picks the executable. The choice
            // is stored so that it becomes the first candidate next time.
            var selectedExecutable = await PickPureRefExecutableAsync();
            if (string.IsNullOrWhiteSpace(selectedExecutable))
            {
                StatusBarText = Text("Status.PureRefNotFound");
                return;
            }

            PureRefExecutablePath = selectedExecutable;
            opened = await StartPureRefAsync(selectedExecutable, selectedPaths);
        }

        if (!opened)
        {
            StatusBarText = Text("Status.PureRefLaunchFailed");
            return;
        }

        StatusBarText = skippedByLimit > 0
            ? Text("Status.PureRefOpenedPartial", selectedPaths.Count, skippedByLimit)
            : Text("Status.PureRefOpened", selectedPaths.Count);
    }

    /// <summary>
    /// Tries each candidate in order and stops at the first one that starts.
    /// </summary>
    private async Task<bool> TryStartPureRefAsync(IReadOnlyList<string> imagePaths)
    {
        foreach (var executablePath in GetPureRefExecutableCandidates())
        {
            if (await StartPureRefAsync(executablePath, imagePaths))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields the configured path first, but only when it exists. Then come the usual install
    /// folders, and finally the bare file name, which is left for the process start to resolve.
    /// </summary>
    private IEnumerable<string> GetPureRefExecutableCandidates()
    {
        if (!string.IsNullOrWhiteSpace(PureRefExecutablePath) && _platform.FileExists(PureRefExecutablePath))
        {
            yield return PureRefExecutablePath;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        yield return Path.Combine(programFiles, "PureRef", "PureRef.exe");
        yield return Path.Combine(programFilesX86, "PureRef", "PureRef.exe");
        yield return Path.Combine(localAppData, "Programs", "PureRef", "PureRef.exe");
        yield return "PureRef.exe";
    }

    /// <summary>
    /// Passes a single "-c" argument made of "load;" and the escaped paths joined by commas.
    /// </summary>
    private async Task<bool> StartPureRefAsync(string executablePath, IReadOnlyList<string> imagePaths)
    {
        var loadCommand = "load;" + string.Join(",", imagePaths.Select(EscapePureRefPath));
        return await _platform.StartProcessAsync(executablePath, ["-c", loadCommand]);
    }

    /// <summary>
    /// Returns the local file-system path of the chosen file, or null when the picker is cancelled.
    /// </summary>
    private async Task<string?> PickPureRefExecutableAsync()
    {
        var window = App.Services.GetRequiredService<Window>();
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Text("Status.SelectPureRefExecutable"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("PureRef")
                {
                    Patterns = ["PureRef.exe"]
                },
                new FilePickerFileType("Executable")
                {
                    Patterns = ["*.exe"]
                }
            ]
        });

        if (files.Count == 0)
        {
            return null;
        }

        return files[0].Path.LocalPath;
    }

    /// <summary>
    /// Commas separate paths in the load command, so a literal comma is doubled: "a,b.png" becomes
    /// "a,,b.png".
    /// </summary>
    private static string EscapePureRefPath(string path) => path.Replace(",", ",,");

    /// <summary>
    /// Does nothing when a loop already runs, so at most one loop is started through this method at
    /// a time.
    /// </summary>
    public void StartBackgroundScanning()
    {
        if (_backgroundScanCts is not null)
        {
            return;
        }

        _backgroundScanCts = new CancellationTokenSource();
        _ = RunBackgroundScanLoopAsync(_backgroundScanCts.Token);
        Log.Information("Background scanning started with interval {Interval} minutes", BackgroundScanIntervalMinutes);
    }

    /// <summary>
    /// Cancelling ends the running loop. Setting the field to null lets StartBackgroundScanning
    /// start a new one.
    /// </summary>
    public void StopBackgroundScanning()
    {
        _backgroundScanCts?.Cancel();
        _backgroundScanCts = null;
        Log.Information("Background scanning stopped");
    }

    /// <summary>
    /// Waits, scans, and repeats until cancelled. The first wait uses BackgroundInitialScanDelay
    /// and later waits use the configured interval.
    /// </summary>
    private async Task RunBackgroundScanLoopAsync(CancellationToken cancellationToken)
    {
        var delay = BackgroundInitialScanDelay;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(delay, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Skip if already scanning
                if (IsScanning || _isBackgroundScanning)
                {
                    // A skipped round keeps the current delay, so the check is retried after the
                    // same wait.
                    continue;
                }

                await BackgroundScanAsync(cancellationToken);
                delay = GetBackgroundScanInterval();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop continues with the current delay.
                Log.Error(ex, "Background scan loop error");
            }
        }
    }

    /// <summary>
    /// The configured interval is raised to the minimum when lower: with a minimum of 5 and a
    /// setting of 1, scans run every 5 minutes.
    /// </summary>
    private TimeSpan GetBackgroundScanInterval()
    {
        return TimeSpan.FromMinutes(Math.Max(MinBackgroundScanIntervalMinutes, BackgroundScanIntervalMinutes));
    }
}
