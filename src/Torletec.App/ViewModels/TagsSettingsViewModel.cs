/*
 * Runs the tag settings list. It loads tags from the shared database context into Tags, ordered by
 * usage and then by name, and copies the ones that match the search text into FilteredTags. The
 * add, delete, rename and merge commands write through that context and then change both
 * collections in place rather than reloading them. After each change they await the onTagsChanged
 * callback and set a localized StatusText. TagItemViewModel is one list row: a copied name, a
 * usage count and an edit flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torletec.App.Services;
using Torletec.Core.Entities;
using Torletec.Data;
using Microsoft.EntityFrameworkCore;

namespace Torletec.App.ViewModels;

public partial class TagsSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The parameterless constructor sets this to null!, and every command uses it without a null
    /// check.
    /// </summary>
    private readonly TorletecDbContext? _db;
    private readonly ILocalizationService? _localization;
    /// <summary>
    /// Awaited after each successful change. The parameterless constructor makes it do nothing.
    /// </summary>
    private readonly Func<Task> _onTagsChanged;
    private readonly Func<int, Task>? _onTagDoubleClick;

    [ObservableProperty]
    private TagItemViewModel? _selectedTag;

    public ObservableCollection<TagItemViewModel> Tags { get; } = new();
    public ObservableCollection<TagItemViewModel> FilteredTags { get; } = new();

    [ObservableProperty]
    private string _newTagName = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public TagsSettingsViewModel()
    {
        _db = null!;
        _onTagsChanged = () => Task.CompletedTask;
    }

    public TagsSettingsViewModel(TorletecDbContext db, ILocalizationService localization, Func<Task> onTagsChanged, Func<int, Task>? onTagDoubleClick = null)
    {
        _db = db;
        _localization = localization;
        _onTagsChanged = onTagsChanged;
        _onTagDoubleClick = onTagDoubleClick;
        // Not awaited, so the constructor returns before the tags have arrived.
        _ = LoadTagsAsync();
    }

    /// <summary>
    /// Falls back to the key itself when there is no service or it returns null.
    /// </summary>
    private string Text(string key) => _localization?.GetString(key) ?? key;
    /// <summary>
    /// Passes args to string.Format, so they fill the {0}, {1} placeholders of the looked-up text.
    /// </summary>
    private string Text(string key, params object[] args) => string.Format(Text(key), args);

    public void OnTagDoubleClick(int tagId)
    {
        if (_onTagDoubleClick != null)
        {
            // The task is discarded, so the caller does not wait for the callback.
            _ = _onTagDoubleClick(tagId);
        }
    }

    /// <summary>
    /// Keeps the order of Tags. The match is a case-insensitive substring of the trimmed search, so
    /// " Sky " matches "Blue Sky". An empty or null search keeps every tag.
    /// </summary>
    private void UpdateFilteredTags()
    {
        FilteredTags.Clear();
        var search = SearchText?.Trim().ToLowerInvariant() ?? string.Empty;
        
        foreach (var tag in Tags)
        {
            if (string.IsNullOrEmpty(search) || tag.Name.ToLowerInvariant().Contains(search))
            {
                FilteredTags.Add(tag);
            }
        }
    }

    partial void OnSearchTextChanged(string value) => UpdateFilteredTags();

    /// <summary>
    /// Both lists are emptied before the query is awaited, so bindings show nothing until the
    /// results arrive.
    /// </summary>
    private async Task LoadTagsAsync()
    {
        Tags.Clear();
        FilteredTags.Clear();
        var tags = await _db.Tags
            .OrderByDescending(t => t.UsageCount)
            .ThenBy(t => t.Name)
            .ToListAsync();

        foreach (var tag in tags)
        {
            Tags.Add(new TagItemViewModel(tag));
        }

        // The filtered list follows the search text, which may hold text when the lists reload.
        UpdateFilteredTags();
    }

    [RelayCommand]
    private async Task AddTagAsync()
    {
        // Empty or whitespace names set a status and never reach the database.
        if (string.IsNullOrWhiteSpace(NewTagName))
        {
            StatusText = Text("TagStatus.EnterName");
            return;
        }

        // Duplicates are checked on the trimmed, lower-case form, so "Sky " and "sky" conflict.
        var normalizedName = NewTagName.Trim().ToLowerInvariant();
        var exists = await _db.Tags.AnyAsync(t => t.NormalizedName == normalizedName);

        if (exists)
        {
            StatusText = Text("TagStatus.Exists");
            return;
        }

        var tag = new Tag
        {
            Name = NewTagName.Trim(),
            NormalizedName = normalizedName,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            UsageCount = 0
        };

        _db.Tags.Add(tag);
        await _db.SaveChangesAsync();

        var vm = new TagItemViewModel(tag);
        // The new tag goes to the top of both lists, even when it does not match the current
        // search text.
        Tags.Insert(0, vm);
        FilteredTags.Insert(0, vm);
        NewTagName = string.Empty;
        
        await _onTagsChanged();
        StatusText = Text("TagStatus.Added", tag.Name);
        Serilog.Log.Information("Added tag: {Name}", tag.Name);
    }

    [RelayCommand]
    private async Task DeleteTagAsync()
    {
        if (SelectedTag == null) return;

        // Captured before any await so the lists and the status name the tag that was deleted.
        var tagVm = SelectedTag;
        // The tag is fetched again by Id. If the row no longer exists, the method returns with no
        // status.
        var tag = await _db.Tags.FindAsync(tagVm.Id);
        if (tag == null) return;

        // Remove links
        var links = await _db.ImageAssetTags
            .Where(it => it.TagId == tag.Id)
            .ToListAsync();
            
        // The link rows and the tag are removed in one SaveChangesAsync call. The link count is
        // used for the status and the log.
        _db.ImageAssetTags.RemoveRange(links);
        _db.Tags.Remove(tag);

        await _db.SaveChangesAsync();

        var tagName = tagVm.Name;
        Tags.Remove(tagVm);
        FilteredTags.Remove(tagVm);
        // Cleared so that Delete and Merge cannot act on the removed row.
        SelectedTag = null;
        
        await _onTagsChanged();
        StatusText = Text("TagStatus.Deleted", tagName, links.Count);
        Serilog.Log.Information("Deleted tag: {Name} with {Count} links", tagName, links.Count);
    }

    [RelayCommand]
    private async Task RenameTagAsync(TagItemViewModel? tagVm)
    {
        // By now the row's Name already holds the edited text. The entity keeps the old name until
        // it is saved below.
        if (tagVm == null || string.IsNullOrWhiteSpace(tagVm.Name)) return;

        var tag = await _db.Tags.FindAsync(tagVm.Id);
        if (tag == null) return;

        var newNormalized = tagVm.Name.Trim().ToLowerInvariant();
        
        // Check for conflicts
        var conflict = await _db.Tags.AnyAsync(t => t.Id != tag.Id && t.NormalizedName == newNormalized);
        // On a name clash the row takes back the stored name and leaves edit mode, and nothing is
        // saved.
        if (conflict)
        {
            StatusText = Text("TagStatus.NameExists");
            tagVm.Name = tag.Name; // Revert
            tagVm.IsEditing = false;
            return;
        }

        // The entity is changed only after the conflict check, so the conflict path leaves the
        // tracked entity as it was.
        tag.Name = tagVm.Name.Trim();
        tag.NormalizedName = newNormalized;
        tag.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        
        tagVm.IsEditing = false;
        await _onTagsChanged();
        StatusText = Text("TagStatus.Renamed", tag.Name);
        Serilog.Log.Information("Renamed tag {Id} to {Name}", tag.Id, tag.Name);
    }

    [RelayCommand]
    private async Task MergeTagsAsync(TagItemViewModel? targetTag)
    {
        // Needs a selected source and a different target. Merging a tag into itself does nothing.
        if (SelectedTag == null || targetTag == null || SelectedTag.Id == targetTag.Id) return;

        var sourceTagVm = SelectedTag;

        try
        {
            // If CommitAsync is not reached, disposal at the end of the try rolls the transaction
            // back. That includes the early return below.
            await using var transaction = await _db.Database.BeginTransactionAsync();

            var sourceTag = await _db.Tags.FindAsync(sourceTagVm.Id);
            var destTag = await _db.Tags.FindAsync(targetTag.Id);

            if (sourceTag == null || destTag == null)
            {
                return;
            }

            var sourceLinks = await _db.ImageAssetTags
                .Where(it => it.TagId == sourceTag.Id)
                .ToListAsync();

            // Ids of images that already carry the target tag, so no image gets two links to it.
            var destImageIds = (await _db.ImageAssetTags
                    .Where(it => it.TagId == destTag.Id)
                    .Select(it => it.ImageAssetId)
                    .ToListAsync())
                .ToHashSet();

            // For example, if the source is on images 1, 2 and 3 and the target is on 2 and 5,
            // only 1 and 3 move, and the target count becomes 2 + 2 = 4.
            var linksToMove = sourceLinks
                .Where(link => !destImageIds.Contains(link.ImageAssetId))
                .Select(link => new ImageAssetTag { ImageAssetId = link.ImageAssetId, TagId = destTag.Id })
                .ToList();

            // Every source link is deleted, including those skipped as duplicates. Moved links are
            // added as new rows.
            _db.ImageAssetTags.RemoveRange(sourceLinks);
            _db.ImageAssetTags.AddRange(linksToMove);

            // Update usage count for destination
            destTag.UsageCount = destImageIds.Count + linksToMove.Count;

            // The target count above is worked out from the link rows, not from its stored
            // UsageCount.
            _db.Tags.Remove(sourceTag);
            await _db.SaveChangesAsync();
            // Committed only after SaveChangesAsync succeeds.
            await transaction.CommitAsync();

            var sourceName = sourceTagVm.Name;

            // Update UI collections
            Tags.Remove(sourceTagVm);
            FilteredTags.Remove(sourceTagVm);
            SelectedTag = null;

            // Update destination tag VM count
            targetTag.UsageCount = destTag.UsageCount;

            await _onTagsChanged();
            StatusText = Text("TagStatus.Merged", sourceName, destTag.Name);
            Serilog.Log.Information("Merged tag {Source} into {Dest}", sourceName, destTag.Name);
        }
        catch (Exception ex)
        {
            // On failure, ChangeTracker.Clear drops the half-applied changes so a later save on
            // the shared context cannot write them. Both lists are then reloaded from the
            // database.
            Serilog.Log.Error(ex, "Failed to merge tag {SourceId} into {DestinationId}", sourceTagVm.Id, targetTag.Id);
            StatusText = Text("TagStatus.MergeFailed", ex.Message);
            _db.ChangeTracker.Clear();
            await LoadTagsAsync();
        }
    }
}

public partial class TagItemViewModel : ObservableObject
{
    /// <summary>
    /// Name and UsageCount are copied at construction and not written back. The commands load the
    /// entity by Id and update it there.
    /// </summary>
    private readonly Tag _tag;
    
    public int Id => _tag.Id;
    
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private int _usageCount;

    [ObservableProperty]
    private bool _isEditing;

    public TagItemViewModel(Tag tag)
    {
        _tag = tag;
        _name = tag.Name;
        _usageCount = tag.UsageCount;
    }
}
