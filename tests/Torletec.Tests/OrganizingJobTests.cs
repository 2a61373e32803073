/*
 * Tests tagging, the include and exclude tag filter, collections, saved searches and favourites
 * through MainWindowViewModel over a scanned library of three drawn images. ThreeImagesAsync
 * builds that library and returns it for the caller to dispose. TagAsync selects one image by file
 * name and adds a tag to it, so a later AddTagToImage with no new selection applies to that same
 * image. Library.Settle is awaited after a filter or selection change before the gallery is
 * checked.
 */
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using Torletec.App.ViewModels;

namespace Torletec.Tests;

/// <summary>Tags, the tag filter, collections, saved searches and favourites.</summary>
public class OrganizingJobTests
{
    private static async Task<(Library, MainWindowViewModel)> ThreeImagesAsync()
    {
        var library = new Library().WithFolder();
        library.Draw("a.png", 1);
        library.Draw("b.png", 2);
        library.Draw("c.png", 3);
        return (library, await library.OpenScannedAsync());
    }

    private static async Task TagAsync(MainWindowViewModel vm, string image, string tag)
    {
        vm.SelectImage(vm.Images.Single(i => i.FileName == image), toggle: false);
        await vm.AddTagToImageCommand.ExecuteAsync(tag);
    }

    [AvaloniaFact]
    public async Task Tags_are_added_by_name_once_per_spelling_counted_suggested_and_removed()
    {
        var (library, vm) = await ThreeImagesAsync();
        using var _ = library;

        // The three spellings become one tag: the first spelling is kept as Name and the trimmed
        // lower-case form as NormalizedName. "SKY" goes to b.png again, which already has the tag,
        // so only 2 uses are counted.
        await TagAsync(vm, "a.png", "Sky");
        await TagAsync(vm, "b.png", " sky ");
        await vm.AddTagToImageCommand.ExecuteAsync("SKY");

        var tag = Assert.Single(library.Db.Tags.AsNoTracking());
        Assert.Equal(("Sky", "sky", 2), (tag.Name, tag.NormalizedName, tag.UsageCount));
        Assert.Equal(2, Assert.Single(vm.AllTags).UsageCount);
        // The tag box is cleared after a tag is added, and only c.png is left without tags.
        Assert.Equal("", vm.TagSearchText);
        Assert.Equal(1, vm.NavigationItems[2].Count);

        // Tag suggestions match part of the name ignoring case, so "kY" finds Sky.
        vm.TagSearchText = "kY";
        Assert.Equal(["Sky"], vm.FilteredTags.Select(t => t.Name));
        vm.TagSearchText = "cloud";
        Assert.Empty(vm.FilteredTags);

        // Removing the tag from the selected b.png leaves one use, on a.png.
        await vm.RemoveTagFromImageCommand.ExecuteAsync(vm.SelectedImageTags.Single());
        Assert.Empty(vm.SelectedImageTags);
        Assert.Equal(1, vm.AllTags.Single().UsageCount);
        Assert.Equal("Removed tag Sky from 1 image(s)", vm.StatusBarText);
        Assert.Single(library.Db.ImageAssetTags.AsNoTracking());
    }

    [AvaloniaFact]
    public async Task Tag_filter_includes_excludes_clears_and_opens_with_a_tag()
    {
        var (library, vm) = await ThreeImagesAsync();
        using var _ = library;
        // red goes on a.png and b.png, and blue only on b.png, which stays selected after
        // TagAsync.
        await TagAsync(vm, "a.png", "red");
        await TagAsync(vm, "b.png", "red");
        await vm.AddTagToImageCommand.ExecuteAsync("blue");
        var (red, blue) = (vm.AllTags.Single(t => t.Name == "red"), vm.AllTags.Single(t => t.Name == "blue"));

        // Including red leaves a and b, and blue is then the only tag offered. FilterState reads
        // true for an included tag, false for an excluded one and null for none.
        vm.ToggleTagIncludeCommand.Execute(red);
        await Library.Settle();
        Assert.Equal(["a.png", "b.png"], Library.Names(vm));
        Assert.Equal([blue], vm.AvailableTags);

        // Excluding blue drops b.png.
        vm.ToggleTagExcludeCommand.Execute(blue);
        await Library.Settle();
        Assert.Equal(["a.png"], Library.Names(vm));
        Assert.Equal((true, false), (red.FilterState, blue.FilterState));

        // Including an excluded tag moves it over, so the two lists never share a tag.
        vm.ToggleTagIncludeCommand.Execute(blue);
        await Library.Settle();
        Assert.Equal(["b.png"], Library.Names(vm));
        Assert.Empty(vm.ExcludeTags);

        vm.ClearTagFilterCommand.Execute(null);
        await Library.Settle();
        Assert.Equal(3, vm.Images.Count);
        Assert.Equal((null, null), (red.FilterState, blue.FilterState));
        Assert.False(vm.HasTagFilter);

        // Opening advanced search with a tag includes that tag at once.
        vm.OpenAdvancedSearchWithTagCommand.Execute(blue);
        await Library.Settle();
        Assert.True(vm.ShowAdvancedSearch);
        Assert.Equal([blue], vm.IncludeTags);
        Assert.Equal(["b.png"], Library.Names(vm));

        // Closing advanced search clears the included tags and brings back all three images.
        vm.CloseAdvancedSearchCommand.Execute(null);
        await Library.Settle();
        Assert.False(vm.ShowAdvancedSearch);
        Assert.Empty(vm.IncludeTags);
        Assert.Equal(3, vm.Images.Count);
    }

    [AvaloniaFact]
    public async Task Collections_are_created_renamed_filled_filtered_counted_emptied_and_deleted()
    {
        var (library, vm) = await ThreeImagesAsync();
        using var _ = library;
        var (a, b) = (vm.Images.Single(i => i.FileName == "a.png"), vm.Images.Single(i => i.FileName == "b.png"));

        // A new collection becomes the selection, which filters the gallery, and starts in edit
        // mode. Clearing the collection filter shows all images again before they are picked.
        await vm.CreateCollectionCommand.ExecuteAsync(null);
        var trip = Assert.Single(vm.Collections);
        Assert.Same(trip, vm.SelectedCollection);
        Assert.True(trip.IsEditing);
        trip.Name = "Trip";
        await vm.RenameCollectionCommand.ExecuteAsync(trip);
        Assert.Equal("Trip", library.Db.Collections.AsNoTracking().Single().Name);
        vm.ClearCollectionFilterCommand.Execute(null);
        await Library.Settle();

        vm.SelectImage(a, toggle: false);
        vm.SelectImage(b, toggle: true);
        await vm.AddToCollectionCommand.ExecuteAsync(trip);
        Assert.Equal("Added 2 image(s) to Trip", vm.StatusBarText);
        Assert.Equal(2, trip.Count);
        Assert.Equal([trip], vm.SelectedImageCollections);

        vm.SelectedCollection = trip;
        await Library.Settle();
        Assert.Equal(["a.png", "b.png"], Library.Names(vm));
        Assert.True(trip.IsSelected);

        // a.png is picked from the filtered gallery, and only it leaves the collection, so the
        // count drops to 1.
        vm.SelectImage(vm.Images.Single(i => i.FileName == "a.png"), toggle: false);
        await vm.RemoveFromCollectionCommand.ExecuteAsync(trip);
        Assert.Equal(1, trip.Count);
        Assert.Empty(vm.SelectedImageCollections);

        // DeleteCollection acts on the selected collection, trip; it removes its image links and
        // the selection while all three images stay.
        await vm.DeleteCollectionCommand.ExecuteAsync(null);
        await Library.Settle();
        Assert.Empty(vm.Collections);
        Assert.Null(vm.SelectedCollection);
        Assert.Empty(library.Db.ImageAssetCollections.AsNoTracking());
        Assert.Equal(3, vm.Images.Count);
    }

    [AvaloniaFact]
    public async Task A_saved_search_keeps_the_filters_applies_them_back_is_renamed_and_deleted()
    {
        var (library, vm) = await ThreeImagesAsync();
        using var _ = library;
        await TagAsync(vm, "a.png", "red");
        await TagAsync(vm, "b.png", "red");
        // There is nothing to save while no filter is set.
        Assert.False(vm.SaveCurrentSearchCommand.CanExecute(null));

        // Three filters are set at once and all are saved: red included, the keyword "b." and the
        // second navigation view, whose key is without-category.
        vm.ToggleTagIncludeCommand.Execute(vm.AllTags.Single());
        vm.SearchText = "b.";
        vm.SelectedNavigationItem = vm.NavigationItems[1];
        await Library.Settle();
        await vm.SaveCurrentSearchCommand.ExecuteAsync(null);
        var search = Assert.Single(vm.SavedSearches);
        Assert.True(search.IsEditing);
        search.Name = "Red b";
        await vm.RenameSavedSearchCommand.ExecuteAsync(search);
        Assert.False(search.IsEditing);
        Assert.Equal("Red b", library.Db.SavedSearches.AsNoTracking().Single().Name);

        // Closing advanced search clears the keyword as well as the tags, which brings back all
        // three images.
        vm.CloseAdvancedSearchCommand.Execute(null);
        await Library.Settle();
        Assert.Equal(("", 3), (vm.SearchText, vm.Images.Count));

        // Applying the search puts back the keyword, the view and the included tag, so only b.png
        // matches.
        await vm.ApplySavedSearchCommand.ExecuteAsync(search);
        await Library.Settle();
        Assert.Equal(("b.", "without-category"), (vm.SearchText, vm.SelectedNavigationItem!.Key));
        Assert.Equal(["red"], vm.IncludeTags.Select(t => t.Name));
        Assert.Equal(["b.png"], Library.Names(vm));
        Assert.Equal("Applied search: Red b", vm.StatusBarText);

        await vm.DeleteSavedSearchCommand.ExecuteAsync(search);
        Assert.Empty(vm.SavedSearches);
        Assert.Empty(library.Db.SavedSearches.AsNoTracking());
    }

    [AvaloniaFact]
    public async Task Favourite_toggle_sets_a_mixed_selection_then_clears_it_from_the_Favorites_view()
    {
        var (library, vm) = await ThreeImagesAsync();
        using var _ = library;
        var (a, b) = (vm.Images.Single(i => i.FileName == "a.png"), vm.Images.Single(i => i.FileName == "b.png"));
        vm.SelectImage(a, toggle: false);
        // a.png is made a favourite alone first, so adding b.png gives a mixed selection.
        await vm.ToggleFavoriteCommand.ExecuteAsync(null);

        vm.SelectImage(b, toggle: true);
        // A mixed selection reads as not favourite, so toggling adds both and the Favorites count
        // becomes 2.
        Assert.False(vm.SelectedImageIsFavorite);
        await vm.ToggleFavoriteCommand.ExecuteAsync(null);
        await Library.Settle();
        Assert.Equal("Added 2 image(s) to favorites", vm.StatusBarText);
        Assert.True(vm.SelectedImageIsFavorite);
        Assert.Equal(2, vm.NavigationItems[3].Count);

        // In the Favorites view, unfavouriting both images removes them from the gallery and
        // clears the selected image.
        vm.SelectedNavigationItem = vm.NavigationItems[3];
        await Library.Settle();
        Assert.Equal(["a.png", "b.png"], Library.Names(vm));
        vm.SelectImage(vm.Images[0], toggle: false);
        vm.SelectImage(vm.Images[1], toggle: true);
        await vm.ToggleFavoriteCommand.ExecuteAsync(null);
        await Library.Settle();

        Assert.Empty(vm.Images);
        Assert.Null(vm.SelectedImage);
        Assert.Equal(0, vm.NavigationItems[3].Count);
        // After unfavouriting, every row has Rating 0, including c.png, which was never a
        // favourite.
        Assert.All(library.Db.ImageAssets.AsNoTracking(), asset => Assert.Equal(0, asset.Rating));
    }
}
