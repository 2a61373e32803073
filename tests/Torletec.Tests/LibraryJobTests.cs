/*
 * Exercises scanning, background scanning, keyword search, the four navigation views and
 * categories through MainWindowViewModel on the real services, using a temporary library folder
 * and its database. Each test draws images, opens the library (usually scanning it), runs
 * view-model commands, and compares status texts, gallery file names and database rows.
 * Library.Settle is awaited after property changes that refilter the gallery, and Library.Until
 * polls for work that finishes in the background.
 */
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using Torletec.App.ViewModels;
using Torletec.Core.Enums;

namespace Torletec.Tests;

/// <summary>Scanning and finding images: the main window's view model on the real services.</summary>
public class LibraryJobTests
{
    [AvaloniaFact]
    public async Task Scan_indexes_images_with_dimensions_thumbnail_and_hashes_and_drops_deleted_files()
    {
        using var library = new Library().WithFolder();
        library.Draw("a.png", 1);
        // A file in a subfolder is indexed too, so the scan goes into subfolders.
        var deleted = library.Draw("sub/b.jpg", 2);

        var vm = await library.OpenScannedAsync();

        Assert.Equal("Scan complete: 2 added, 0 missing removed", vm.StatusBarText);
        Assert.Equal("2 images", vm.StatusText);
        Assert.Equal(["a.png", "b.jpg"], Library.Names(vm));
        Assert.Equal(2, vm.NavigationItems[0].Count);
        // Every asset gets the drawn 320x240 size, a thumbnail file, a 64-character content hash
        // and a 16-character perceptual hash.
        foreach (var asset in library.Db.ImageAssets)
        {
            Assert.Equal((320, 240), (asset.Width, asset.Height));
            Assert.True(File.Exists(asset.ThumbnailPath));
            Assert.Equal(64, asset.ContentHash!.Length);
            Assert.Equal(16, asset.PerceptualHash!.Length);
        }

        // The thumbnail path is read before the source is deleted, because the rescan removes the
        // row that holds it.
        var thumbnail = library.Db.ImageAssets.Single(a => a.FilePath == deleted).ThumbnailPath;
        File.Delete(deleted);
        await vm.ScanCommand.ExecuteAsync(null);
        await Library.Settle();

        // The rescan drops the missing file's row and deletes its thumbnail, leaving one row.
        Assert.Equal("Scan complete: 0 added, 1 missing removed", vm.StatusBarText);
        Assert.Equal(["a.png"], Library.Names(vm));
        Assert.False(File.Exists(thumbnail));
        Assert.Equal(1, library.Db.ImageAssets.Count());
    }

    [AvaloniaFact]
    public async Task Scan_leaves_a_missing_folder_and_a_disabled_one_alone()
    {
        using var library = new Library().WithFolder();
        library.Draw("a.png", 1);
        var vm = await library.OpenScannedAsync();

        // With the whole folder moved away, the scan fails for the folder and keeps its rows
        // instead of counting a.png as missing.
        var moved = library.Folder + "-moved";
        Directory.Move(library.Folder, moved);
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal("Scan failed: folder is unavailable", vm.StatusBarText);
        Assert.Equal(1, library.Db.ImageAssets.Count());

        Directory.Move(moved, library.Folder);
        library.Draw("b.png", 2);
        // A disabled folder is skipped, so b.png, drawn after the folder is moved back, is not
        // indexed and the count stays 1.
        library.Db.LibraryFolders.Single().IsEnabled = false;
        await library.Db.SaveChangesAsync();
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(1, library.Db.ImageAssets.Count());
    }

    [AvaloniaFact]
    public async Task Background_scan_indexes_a_new_file_without_a_scan_command()
    {
        using var library = new Library().WithFolder();
        var vm = await library.OpenAsync();

        // The file is drawn only after background scanning has started, so no scan command can
        // index it; the test waits up to 30 seconds.
        vm.StartBackgroundScanning();
        library.Draw("new.png", 3);

        await Library.Until(() => vm.Images.Count == 1, timeoutMs: 30000);
        Assert.Equal("Background scan: 1 added, 0 missing removed", vm.StatusBarText);
        Assert.Equal(ImageAssetStatus.Indexed, library.Db.ImageAssets.Single().Status);
    }

    [AvaloniaFact]
    public async Task Keyword_search_and_the_four_library_views_filter_the_gallery_and_count()
    {
        using var library = new Library().WithFolder();
        library.Draw("forest.png", 1);
        library.Draw("beach.png", 2);
        library.Draw("sunset.png", 3);
        var vm = await library.OpenScannedAsync();
        ImageViewModel Image(string name) => vm.Images.Single(i => i.FileName == name);

        // Each image is set apart once: forest.png becomes a favourite, beach.png gets a tag and
        // sunset.png gets a category.
        vm.SelectImage(Image("forest.png"), toggle: false);
        await vm.ToggleFavoriteCommand.ExecuteAsync(null);
        vm.SelectImage(Image("beach.png"), toggle: false);
        await vm.AddTagToImageCommand.ExecuteAsync("sand");
        // A new category becomes the selected one, which filters the gallery, so the selection is
        // cleared and settled before sunset.png is picked by name.
        await vm.CreateCategoryCommand.ExecuteAsync(null);
        var category = vm.SelectedCategory!;
        vm.ClearCategorySelection();
        await Library.Settle();
        vm.SelectImage(Image("sunset.png"), toggle: false);
        await vm.AddCategoryToSelectedImageCommand.ExecuteAsync(category);
        await Library.Settle();

        // Counts in navigation order: all 3 images, 2 without a category (beach, forest), 2
        // without tags (forest, sunset) and 1 favourite (forest).
        Assert.Equal(new int?[] { 3, 2, 2, 1 }, vm.NavigationItems.Select(n => n.Count));
        var views = new List<List<string>>();
        foreach (var item in vm.NavigationItems)
        {
            vm.SelectedNavigationItem = item;
            await Library.Settle();
            views.Add(Library.Names(vm));
        }

        Assert.Equal([
            ["beach.png", "forest.png", "sunset.png"],
            ["beach.png", "forest.png"],
            ["forest.png", "sunset.png"],
            ["forest.png"]], views);

        vm.SelectedNavigationItem = vm.NavigationItems[0];
        // The keyword is trimmed and matched ignoring case, so "  SUNSET " finds sunset.png. The
        // status text does not change to the singular for one image.
        vm.SearchText = "  SUNSET ";
        await Library.Settle();
        Assert.Equal(["sunset.png"], Library.Names(vm));
        Assert.Equal("1 images", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Categories_are_created_under_the_selection_renamed_counted_filtered_with_descendants_and_deleted()
    {
        using var library = new Library().WithFolder();
        library.Draw("a.png", 1);
        library.Draw("b.png", 2);
        var vm = await library.OpenScannedAsync();
        var image = vm.Images[0];

        // A new category starts in edit mode and becomes the selection. With nothing selected it
        // becomes a root, and the next one, created while Animals is selected, becomes its child.
        await vm.CreateCategoryCommand.ExecuteAsync(null);
        var parent = vm.SelectedCategory!;
        Assert.True(parent.IsEditing);
        parent.Name = "Animals";
        await vm.RenameCategoryCommand.ExecuteAsync(parent);
        await vm.CreateCategoryCommand.ExecuteAsync(null);
        var child = vm.SelectedCategory!;
        child.Name = "Cats";
        await vm.RenameCategoryCommand.ExecuteAsync(child);

        Assert.Same(parent, Assert.Single(vm.Categories));
        Assert.Same(child, Assert.Single(parent.Children));
        Assert.False(parent.IsEditing);
        Assert.Equal("Animals", library.Db.Categories.AsNoTracking().Single(c => c.Id == parent.Id).Name);
        Assert.Equal(parent.Id, library.Db.Categories.AsNoTracking().Single(c => c.Id == child.Id).ParentId);

        vm.SelectImage(image, toggle: false);
        // Chosen from the flat list, as the Set category combo offers it.
        await vm.AddCategoryToSelectedImageCommand.ExecuteAsync(vm.AllCategoriesFlat.Single(c => c.Name == "Cats"));
        // The image is assigned to Cats only, but the parent's count includes its child, so both
        // show 1.
        Assert.Equal((1, 1), (parent.Count, child.Count));

        // Selecting the parent filters to images in it or in any descendant, so the image assigned
        // to Cats appears.
        vm.SelectedCategory = parent;
        await Library.Settle();
        Assert.Equal([image.FileName], vm.Images.Select(i => i.FileName));
        Assert.Equal($"1 images in Animals", vm.StatusText);

        // Deleting the selected parent also removes its child and every image link, but both
        // images stay in the gallery.
        await vm.DeleteCategoryCommand.ExecuteAsync(null);
        await Library.Settle();
        Assert.Empty(vm.Categories);
        Assert.Empty(vm.AllCategoriesFlat);
        Assert.Empty(library.Db.Categories.AsNoTracking());
        Assert.Empty(library.Db.ImageAssetCategories.AsNoTracking());
        Assert.Equal(2, vm.Images.Count);
    }

    [AvaloniaFact]
    public async Task Assigning_a_category_replaces_the_previous_one_and_it_can_be_removed()
    {
        using var library = new Library().WithFolder();
        library.Draw("a.png", 1);
        library.Draw("b.png", 2);
        var vm = await library.OpenScannedAsync();
        var (first, second) = (vm.Images[0], vm.Images[1]);
        // Both categories keep the default name New Category, as the status texts below show; the
        // selection is cleared after each one so the gallery is not left filtered.
        await vm.CreateCategoryCommand.ExecuteAsync(null);
        var red = vm.SelectedCategory!;
        vm.ClearCategorySelection();
        await vm.CreateCategoryCommand.ExecuteAsync(null);
        var blue = vm.SelectedCategory!;
        vm.ClearCategorySelection();
        await Library.Settle();

        vm.SelectImage(first, toggle: false);
        vm.SelectImage(second, toggle: true);
        // One assignment covers the whole two-image selection.
        await vm.AddCategoryToSelectedImageCommand.ExecuteAsync(red);
        Assert.Equal("Assigned 2 image(s) to New Category", vm.StatusBarText);
        Assert.Equal(2, red.Count);

        // Assigning blue to the first image replaces red on it, so red drops to 1; assigning blue
        // again changes nothing and only reports it.
        vm.SelectImage(first, toggle: false);
        await vm.AddCategoryToSelectedImageCommand.ExecuteAsync(blue);
        await vm.AddCategoryToSelectedImageCommand.ExecuteAsync(blue);
        Assert.Equal("Already assigned to New Category", vm.StatusBarText);
        Assert.Equal([blue], vm.SelectedImageCategories);
        Assert.Equal((1, 1), (red.Count, blue.Count));

        // Removing blue from the first image leaves it without a category; the one link left is
        // the second image's link to red.
        await vm.RemoveCategoryFromImageCommand.ExecuteAsync(blue);
        Assert.Empty(vm.SelectedImageCategories);
        Assert.Equal(0, blue.Count);
        Assert.Equal(1, library.Db.ImageAssetCategories.Count());
    }
}
