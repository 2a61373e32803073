using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Torletec.App.ViewModels;
using Torletec.App.Views;
using Torletec.Core.Entities;
using Torletec.Data;

namespace Torletec.Tests;

/// <summary>The folder and tag dialogs, opened from the App's own main window and view model.</summary>
public class DialogTests
{
    /// <summary>
    /// Resolved from the App's own service provider on every access, so rows added here are written
    /// where the App reads them.
    /// </summary>
    private static TorletecDbContext Db => App.App.Services.GetRequiredService<TorletecDbContext>();

    /// <summary>Shows the App's window and adds a folder with images straight to its catalogue.</summary>
    private static async Task<(Window, MainWindowViewModel, LibraryFolder, List<ImageAsset>)> OpenMainWindowAsync(int images)
    {
        var window = App.App.Services.GetRequiredService<Window>();
        var vm = (MainWindowViewModel)window.DataContext!;
        window.Show();
        // Waits until the window's first load has filled the fourth navigation count, so the rows
        // below are added after that load and not during it.
        await Library.Until(() => vm.NavigationItems[3].Count is not null);

        var path = Directory.CreateTempSubdirectory("torletec-dialog-").FullName;
        var folder = new LibraryFolder { Name = Path.GetFileName(path), Path = path, IsEnabled = true, CreatedAt = DateTime.UtcNow };
        Db.LibraryFolders.Add(folder);
        // Saved first so folder.Id is assigned before the images below refer to it.
        await Db.SaveChangesAsync();
        // Only catalogue rows are made and no image files are written. That is why the folder can
        // later be removed with a non-recursive Directory.Delete.
        var assets = Enumerable.Range(1, images)
            .Select(i => new ImageAsset { FilePath = Path.Combine(path, $"{i}.png"), FileName = $"{i}.png", LibraryFolderId = folder.Id, IndexedAt = DateTime.UtcNow })
            .ToList();
        Db.ImageAssets.AddRange(assets);
        await Db.SaveChangesAsync();
        return (window, vm, folder, assets);
    }

    private static async Task<T> DialogAsync<T>(Window owner) where T : Window
    {
        // Single throws if the owner has more than one dialog of this type open.
        await Library.Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Single();
    }

    private static void CloseMainWindow(Window window, MainWindowViewModel vm)
    {
        // Background scanning is stopped explicitly rather than relying on hiding the window to
        // end it.
        window.Hide();
        vm.StopBackgroundScanning();
    }

    [AvaloniaFact]
    public async Task Folders_dialog_disables_and_enables_a_folder_and_removes_it_with_its_images()
    {
        var (window, vm, folder, _) = await OpenMainWindowAsync(images: 2);
        // Left un-awaited while the dialog is in use; it is awaited only after dialog.Close().
        var opening = vm.OpenFoldersSettingsCommand.ExecuteAsync(null);
        var dialog = await DialogAsync<FoldersSettingsWindow>(window);
        var dialogVm = (FoldersSettingsViewModel)dialog.DataContext!;
        await Library.Until(() => dialogVm.Folders.Any(f => f.Id == folder.Id));
        var item = dialogVm.Folders.Single(f => f.Id == folder.Id);
        Assert.Equal(2, item.ImageCount);
        // Lets layout realize the folder rows before their check box is searched for.
        await Library.Settle();

        var checkBox = dialog.GetVisualDescendants().OfType<CheckBox>().Single(c => c.DataContext == item);
        Input.Click(dialog, checkBox);
        // The click runs the toggle without the test awaiting it, so the database is polled until
        // the change lands.
        await Library.Until(() => !Db.LibraryFolders.AsNoTracking().Single(f => f.Id == folder.Id).IsEnabled);
        Assert.Equal(($"Disabled: {folder.Name}", false), (dialogVm.StatusText, item.IsEnabled));
        // Toggling back through the command is awaited, so the state can be asserted at once.
        await dialogVm.ToggleFolderEnabledCommand.ExecuteAsync(item);
        Assert.Equal(($"Enabled: {folder.Name}", true), (dialogVm.StatusText, item.IsEnabled));

        // RemoveFolderCommand acts on SelectedFolder and ignores its argument.
        dialogVm.SelectedFolder = item;
        await dialogVm.RemoveFolderCommand.ExecuteAsync(null);
        await Library.Settle();

        // The two images come from OpenMainWindowAsync(images: 2).
        Assert.Equal("Removed folder and 2 image(s)", dialogVm.StatusText);
        Assert.DoesNotContain(dialogVm.Folders, f => f.Id == folder.Id);
        Assert.False(Db.ImageAssets.AsNoTracking().Any(a => a.LibraryFolderId == folder.Id));
        Assert.DoesNotContain(vm.LibraryFolders, f => f.Id == folder.Id);
        Assert.DoesNotContain(vm.Images, i => i.FilePath.StartsWith(folder.Path));

        dialog.Close();
        await opening;
        CloseMainWindow(window, vm);
        Directory.Delete(folder.Path);
    }

    [AvaloniaFact]
    public async Task Tags_dialog_adds_renames_searches_deletes_merges_and_shows_a_tag_in_the_main_window()
    {
        var (window, vm, folder, images) = await OpenMainWindowAsync(images: 3);
        // Usage counts are set by hand to match the links made below: Cat 2, Hound 1, Owl 1.
        var (cat, hound, owl) = (Tag("Cat", 2), Tag("Hound", 1), Tag("Owl", 1));
        await Db.SaveChangesAsync();
        // Link reads the Ids when it is called, so it must follow the SaveChangesAsync that
        // assigns the tag Ids.
        Db.ImageAssetTags.AddRange(Link(images[0], cat), Link(images[1], cat), Link(images[0], hound), Link(images[2], owl));
        await Db.SaveChangesAsync();

        var opening = vm.OpenTagsSettingsCommand.ExecuteAsync(null);
        var dialog = await DialogAsync<TagsSettingsWindow>(window);
        var dialogVm = (TagsSettingsViewModel)dialog.DataContext!;
        await Library.Until(() => dialogVm.Tags.Any(t => t.Name == "Owl"));
        TagItemViewModel Item(string name) => dialogVm.Tags.Single(t => t.Name == name);

        // Whitespace alone counts as empty. " cat " is trimmed and compared without case, so it
        // clashes with Cat.
        dialogVm.NewTagName = "  ";
        await dialogVm.AddTagCommand.ExecuteAsync(null);
        Assert.Equal("Enter tag name", dialogVm.StatusText);
        dialogVm.NewTagName = " cat ";
        await dialogVm.AddTagCommand.ExecuteAsync(null);
        Assert.Equal("Tag already exists", dialogVm.StatusText);
        dialogVm.NewTagName = "Dog";
        await dialogVm.AddTagCommand.ExecuteAsync(null);
        Assert.Equal("Added: Dog", dialogVm.StatusText);
        Assert.Contains(vm.AllTags, t => t.Name == "Dog");

        var dog = Item("Dog");
        dog.IsEditing = true;
        dog.Name = "CAT";
        await dialogVm.RenameTagCommand.ExecuteAsync(dog);
        // A clashing rename puts the old name back and ends editing.
        Assert.Equal(("Tag name already exists", "Dog", false), (dialogVm.StatusText, dog.Name, dog.IsEditing));
        dog.Name = "Puppy";
        await dialogVm.RenameTagCommand.ExecuteAsync(dog);
        Assert.Equal("Puppy", Db.Tags.AsNoTracking().Single(t => t.Id == dog.Id).Name);

        // Search matches part of the name, ignoring case.
        dialogVm.SearchText = "PUP";
        Assert.Equal([dog], dialogVm.FilteredTags);
        dialogVm.SearchText = "";

        dialogVm.SelectedTag = Item("Owl");
        await dialogVm.DeleteTagCommand.ExecuteAsync(null);
        Assert.Equal("Deleted: Owl (1 links)", dialogVm.StatusText);
        Assert.False(Db.ImageAssetTags.AsNoTracking().Any(l => l.TagId == owl.Id));

        dialogVm.SelectedTag = Item("Cat");
        // Cat is on images 0 and 1, and Hound on image 0. After the merge, Hound counts 2 rather
        // than 1 + 2 = 3, because image 0 is not counted twice.
        await dialogVm.MergeTagsCommand.ExecuteAsync(Item("Hound"));
        Assert.Equal("Merged Cat -> Hound", dialogVm.StatusText);
        Assert.Equal(2, Item("Hound").UsageCount);
        Assert.Equal([images[0].Id, images[1].Id], Db.ImageAssetTags.AsNoTracking().Where(l => l.TagId == hound.Id).Select(l => l.ImageAssetId).Order());
        Assert.False(Db.Tags.AsNoTracking().Any(t => t.Id == cat.Id));

        dialogVm.SelectedTag = Item("Hound");
        await Library.Settle();
        // Show Images closes the dialog, which lets the opening task finish, and filters the main
        // window by the selected tag.
        Input.Click(dialog, dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Show Images")));
        await opening;
        await Library.Settle();

        Assert.False(dialog.IsVisible);
        Assert.True(vm.ShowAdvancedSearch);
        Assert.Equal(["Hound"], vm.IncludeTags.Select(t => t.Name));
        Assert.Equal([images[0].Id, images[1].Id], vm.Images.Select(i => i.Id).Order());

        vm.CloseAdvancedSearchCommand.Execute(null);
        // Here the test removes the folder row itself, because the dialog did not remove it.
        Db.LibraryFolders.Remove(folder);
        await Db.SaveChangesAsync();
        CloseMainWindow(window, vm);
        Directory.Delete(folder.Path);
    }

    /// <summary>
    /// Only added and not saved; Id stays unset until the next SaveChangesAsync.
    /// </summary>
    private static Tag Tag(string name, int usage)
    {
        var tag = new Tag { Name = name, NormalizedName = name.ToLowerInvariant(), UsageCount = usage };
        Db.Tags.Add(tag);
        return tag;
    }

    private static ImageAssetTag Link(ImageAsset image, Tag tag) => new() { ImageAssetId = image.Id, TagId = tag.Id };
}
