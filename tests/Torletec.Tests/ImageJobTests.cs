/*
 * Drives the main window's view model over a temporary library folder of drawn images, and for the
 * click test also the real MainWindow under Avalonia's headless host. Each test builds a Library
 * and opens it, usually scanned, into a MainWindowViewModel. It then runs commands or simulated
 * clicks and checks the view model, the database rows and the files on disk. Library.Settle is
 * awaited after clicks, window shows and filter changes before anything that depends on them is
 * asserted. Tests that move files to the trash delete them again from the Trash folder under
 * TestAppBuilder.DataHome at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Torletec.App.ViewModels;
using Torletec.App.Views;
using Torletec.Core.Enums;

namespace Torletec.Tests;

/// <summary>Selecting, previewing, de-duplicating, removing and showing images.</summary>
public class ImageJobTests
{
    /// <summary>
    /// Draws one image per name in a fresh library folder, passing each name's 1-based position as
    /// the second argument so no two files are drawn alike, then opens and scans the library. With
    /// no names, as in the language and update tests, the scanned library is simply empty. The
    /// caller owns the returned Library and must dispose it; the tests do so with using var _.
    /// </summary>
    private static async Task<(Library, MainWindowViewModel)> ImagesAsync(params string[] names)
    {
        var library = new Library().WithFolder();
        for (var i = 0; i < names.Length; i++)
        {
            library.Draw(names[i], i + 1);
        }

        return (library, await library.OpenScannedAsync());
    }

    /// <summary>
    /// Finds the ContentPresenter whose Content is this image's view model, the element the window
    /// shows for that image, and clicks its child with the given modifiers. First throws if no such
    /// presenter exists yet, so the window must be shown and settled before the first click.
    /// </summary>
    private static void Click(Window window, ImageViewModel image, RawInputModifiers modifiers = RawInputModifiers.None) =>
        Input.Click(window, window.GetVisualDescendants().OfType<ContentPresenter>().First(p => p.Content == image).Child!, modifiers);

    [AvaloniaFact]
    public async Task Clicks_select_one_image_Ctrl_toggles_and_Shift_selects_a_range_and_a_double_click_previews()
    {
        var (library, vm) = await ImagesAsync("a.png", "b.png", "c.png", "d.png");
        using var _ = library;
        // The view model is bound to a real window, and Settle gives layout time to create the
        // image elements that Click searches for.
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await Library.Settle();
        // A snapshot of the gallery order, so the indexes below keep pointing at the same images
        // while the selection changes.
        var images = vm.Images.ToList();

        Click(window, images[0]);
        await Library.Settle();
        // A plain click on image 0 then a Shift-click on image 2 selects the inclusive range 0, 1,
        // 2, which is images[..3], and the Shift-clicked image becomes SelectedImage.
        Click(window, images[2], RawInputModifiers.Shift);
        await Library.Settle();
        Assert.Equal(images[..3], vm.SelectedImages);
        Assert.Same(images[2], vm.SelectedImage);

        // Ctrl-clicking the middle of the range takes out only that image, leaving images 0 and 2,
        // so the count is 2 and the multiple-selection flag is on.
        Click(window, images[1], RawInputModifiers.Control);
        await Library.Settle();
        Assert.Equal([images[0], images[2]], vm.SelectedImages);
        Assert.Equal((2, true), (vm.SelectedImageCount, vm.HasMultipleImagesSelected));
        Assert.False(images[1].IsSelected);

        // Two plain clicks on the same image with no Settle between them act as a double click:
        // the selection becomes just this image and the preview opens with its full-size bitmap
        // loaded.
        Click(window, images[3]);
        Click(window, images[3]);
        await Library.Settle();
        Assert.Equal([images[3]], vm.SelectedImages);
        Assert.True(vm.ShowImagePreview);
        Assert.NotNull(images[3].FullImageBitmap);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Preview_opens_and_closes_and_Lucky_previews_an_image_of_the_gallery()
    {
        using var library = new Library().WithFolder();
        library.Draw("a.png", 1);
        library.Draw("b.png", 2);
        // Opened without a scan, so the gallery starts empty and the Lucky button is disabled.
        var vm = await library.OpenAsync();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var lucky = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.LuckyCommand);
        Assert.False(lucky.IsEffectivelyEnabled);
        // The first scan fills the empty gallery, and the bound Lucky button follows.
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.True(lucky.IsEffectivelyEnabled);
        window.Close();
        // The window is closed here; the rest of the test drives the view model's commands only.
        await Library.Settle();

        await vm.OpenImagePreviewCommand.ExecuteAsync(vm.Images[1]);
        Assert.True(vm.ShowImagePreview);
        Assert.Same(vm.Images[1], vm.SelectedImage);
        // The full-size bitmap has the drawn file's own size, 320x240 for images drawn without a
        // size.
        Assert.Equal((320, 240), (vm.Images[1].FullImageBitmap!.PixelSize.Width, vm.Images[1].FullImageBitmap!.PixelSize.Height));
        vm.CloseImagePreviewCommand.Execute(null);
        Assert.False(vm.ShowImagePreview);

        // Lucky picks some image of the gallery, so only membership is checked, not which image it
        // is.
        await vm.LuckyCommand.ExecuteAsync(null);
        Assert.True(vm.ShowImagePreview);
        Assert.Contains(vm.SelectedImage, vm.Images);

        // A search that matches no file name empties the gallery, and Lucky can no longer run.
        vm.SearchText = "nothing matches";
        await Library.Settle();
        Assert.False(vm.LuckyCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Duplicates_are_grouped_exactly_and_by_likeness_and_one_copy_goes_to_the_trash()
    {
        using var library = new Library().WithFolder();
        // original.png and copy.png have the same bytes and form the exact group; smaller.jpg is
        // the original at half size, so it can only match by perceptual likeness; other.png uses
        // another drawing number and matches nothing.
        var original = library.Draw("original.png", 1);
        File.Copy(original, Path.Combine(library.Folder, "copy.png"));
        Images.Resize(original, Path.Combine(library.Folder, "smaller.jpg"), 0.5);
        library.Draw("other.png", 2);
        var vm = await library.OpenScannedAsync();

        await vm.FindDuplicatesCommand.ExecuteAsync(null);

        Assert.True(vm.ShowDuplicates);
        Assert.Equal("Found 2 duplicate groups", vm.StatusBarText);
        var exact = vm.DuplicateGroups.Single(g => g.IsExact);
        var similar = vm.DuplicateGroups.Single(g => !g.IsExact);
        Assert.Equal(("Exact", "Similar"), (exact.TypeLabel, similar.TypeLabel));
        Assert.Equal(["copy.png", "original.png"], exact.Images.Select(i => i.FileName).Order());
        // The exact pair is not reported again as similar: one of the pair stands beside the smaller copy.
        Assert.Equal(2, similar.Images.Count);
        Assert.Equal("smaller.jpg", Assert.Single(similar.Images, i => exact.Images.All(e => e.Id != i.Id)).FileName);

        // The member of the exact pair that is not also in the similar group, so deleting it
        // leaves the similar group with both of its images.
        var copy = exact.Images.Single(i => similar.Images.All(s => s.Id != i.Id));
        await vm.DeleteDuplicateCommand.ExecuteAsync(copy);

        Assert.Equal("Duplicate deleted", vm.StatusBarText);
        // Only the similar group remains, as the same object, with its two images.
        Assert.Same(similar, Assert.Single(vm.DuplicateGroups));
        Assert.Equal(2, similar.Images.Count);
        Assert.False(File.Exists(copy.FilePath));
        // The file is moved to a freedesktop-style trash under the test data home: the file goes
        // to Trash/files and its .trashinfo record to Trash/info, which the test removes below.
        Assert.True(File.Exists(Path.Combine(TestAppBuilder.DataHome, "Trash", "files", copy.FileName)));
        // AsNoTracking reads the row from the database instead of an entity the context may
        // already hold. The row is kept, marked as deleted from the catalog with Deleted
        // availability.
        var asset = library.Db.ImageAssets.AsNoTracking().Single(a => a.Id == copy.Id);
        Assert.Equal((true, FileAvailability.Deleted), (asset.IsDeletedFromCatalog, asset.Availability));
        Assert.DoesNotContain(vm.Images, i => i.Id == copy.Id);
        File.Delete(Path.Combine(TestAppBuilder.DataHome, "Trash", "files", copy.FileName));
        File.Delete(Path.Combine(TestAppBuilder.DataHome, "Trash", "info", copy.FileName + ".trashinfo"));

        vm.CloseDuplicatesCommand.Execute(null);
        Assert.False(vm.ShowDuplicates);
        Assert.Empty(vm.DuplicateGroups);
    }

    [AvaloniaFact]
    public async Task Remove_from_library_keeps_the_file_and_delete_from_disk_counts_a_missing_file_as_missing()
    {
        var (library, vm) = await ImagesAsync("keep.png", "trash-me.png", "gone.png");
        using var _ = library;
        ImageViewModel Image(string name) => vm.Images.Single(i => i.FileName == name);
        var keep = Image("keep.png");

        // Removing from the library marks the row as deleted from the catalog but leaves the file
        // where it is.
        vm.SelectImage(keep, toggle: false);
        await vm.RemoveFromLibraryCommand.ExecuteAsync(null);
        Assert.Equal("Removed 1 image(s) from library", vm.StatusBarText);
        Assert.True(File.Exists(keep.FilePath));
        Assert.True(library.Db.ImageAssets.AsNoTracking().Single(a => a.Id == keep.Id).IsDeletedFromCatalog);

        var (trashMe, gone) = (Image("trash-me.png"), Image("gone.png"));
        // gone.png is deleted beforehand, so DeleteFromDisk finds one file to trash and one
        // already missing; both count among the 2 removed.
        File.Delete(gone.FilePath);
        vm.SelectImage(trashMe, toggle: false);
        vm.SelectImage(gone, toggle: true);
        await vm.DeleteFromDiskCommand.ExecuteAsync(null);

        Assert.Equal("Removed 2 image(s): 1 moved to trash, 1 missing", vm.StatusBarText);
        // With keep.png removed earlier and both of these removed now, the gallery is empty and no
        // selection is left.
        Assert.Empty(vm.Images);
        Assert.False(vm.HasImageSelection);
        Assert.False(File.Exists(trashMe.FilePath));
        var availability = library.Db.ImageAssets.AsNoTracking().ToDictionary(a => a.FileName, a => a.Availability);
        Assert.Equal((FileAvailability.MovedToTrash, FileAvailability.Missing), (availability["trash-me.png"], availability["gone.png"]));
        File.Delete(Path.Combine(TestAppBuilder.DataHome, "Trash", "files", "trash-me.png"));
        File.Delete(Path.Combine(TestAppBuilder.DataHome, "Trash", "info", "trash-me.png.trashinfo"));
    }

    [AvaloniaFact]
    public async Task Recreate_thumbnail_writes_it_again_and_counts_a_missing_source_as_failed()
    {
        var (library, vm) = await ImagesAsync("a.png", "b.png");
        using var _ = library;
        var (a, b) = (vm.Images.Single(i => i.FileName == "a.png"), vm.Images.Single(i => i.FileName == "b.png"));
        // Only a's thumbnail is deleted while its source stays, so recreating the thumbnail can
        // succeed.
        File.Delete(a.ThumbnailPath);

        vm.SelectImage(a, toggle: false);
        await vm.RecreateThumbnailCommand.ExecuteAsync(null);
        Assert.Equal("Recreated 1 thumbnail(s)", vm.StatusBarText);
        Assert.True(File.Exists(a.ThumbnailPath));
        Assert.NotNull(a.ThumbnailBitmap);

        // b's source is deleted, so its thumbnail cannot be made. a stays selected through the
        // toggle and is recreated again, which gives 1 recreated and 1 failed.
        File.Delete(b.FilePath);
        vm.SelectImage(b, toggle: true);
        await vm.RecreateThumbnailCommand.ExecuteAsync(null);
        Assert.Equal("Recreated 1 thumbnail(s), 1 failed", vm.StatusBarText);
    }

    [AvaloniaFact]
    public async Task Show_in_file_manager_opens_the_image_folder_with_xdg_open()
    {
        var (library, vm) = await ImagesAsync("a.png");
        using var _ = library;
        // Writes a program named xdg-open into a bin folder and puts that folder first on PATH for
        // the using block, so the command runs it and its arguments are written to xdg-open.txt.
        var bin = Directory.CreateDirectory(Path.Combine(library.Root, "bin")).FullName;
        var record = Path.Combine(library.Root, "xdg-open.txt");
        Programs.WriteArgumentRecorder(bin, "xdg-open", record);
        using (TemporaryVariable.PathFirst(bin))
        {
            vm.SelectImage(vm.Images[0], toggle: false);
            await vm.ShowInExplorerCommand.ExecuteAsync(null);
        }

        // The process can finish after the command returns, so the test polls until the record
        // ends with a newline, meaning a whole line has been written.
        await Library.Until(() => File.Exists(record) && File.ReadAllText(record).EndsWith('\n'));
        // The single argument is the folder that holds the image, not the image's own path.
        Assert.Equal([library.Folder], File.ReadAllLines(record));
    }

    [AvaloniaFact]
    public async Task Language_switches_to_Russian_and_back_in_names_and_resources()
    {
        var (library, vm) = await ImagesAsync();
        using var _ = library;
        // The finally switches back to English even if an assertion fails, because the language
        // changes resources on the shared Application.Current that later tests read.
        try
        {
            vm.SetLanguage("ru");
            Assert.Equal(("ru", "Все изображения"), (vm.CurrentLanguage, vm.NavigationItems[0].Name));
            Assert.Equal("Проверить обновления", vm.UpdateButtonText);
            Assert.Equal("Сканировать", Application.Current!.Resources["Button.Scan"]);
        }
        finally
        {
            vm.SetLanguage("en");
        }

        Assert.Equal(("en", "All Images", "Scan"), (vm.CurrentLanguage, vm.NavigationItems[0].Name, Application.Current!.Resources["Button.Scan"]));
    }

    [AvaloniaFact]
    public async Task Check_for_updates_on_a_build_that_is_not_installed_says_so()
    {
        var (library, vm) = await ImagesAsync();
        using var _ = library;

        // A test build is not an installed copy, so the check only reports that, and the button
        // text goes back to Check Updates.
        await vm.CheckUpdatesCommand.ExecuteAsync(null);

        Assert.Equal("Updates are available in the installed version of Torletec.", vm.StatusBarText);
        Assert.Equal("Check Updates", vm.UpdateButtonText);
    }
}
