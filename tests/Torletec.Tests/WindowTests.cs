/*
 * Runs the real App on the headless platform. The first test takes the App's singleton window and
 * view model and adds a folder of two identical pictures to the App's own database. It then drives
 * most commands so every panel has bound data, and checks the layout and that Avalonia logged no
 * binding error. The second test changes settings, closes a window, and checks that a new Library
 * and window read them back from the shared state file. The third puts a PureRef program from the
 * repository first on PATH and checks which paths reach it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Torletec.App.ViewModels;
using Torletec.App.Views;
using Torletec.Core.Entities;
using Torletec.Data;

namespace Torletec.Tests;

public class WindowTests
{
    /// <summary>
    /// The file is under TestAppBuilder.DataHome because XDG_DATA_HOME points there, and every
    /// window in the process shares it.
    /// </summary>
    private static string StatePath => Path.Combine(TestAppBuilder.DataHome, "Torletec", "ui-state.json");

    [AvaloniaFact]
    public async Task The_App_opens_MainWindow_with_its_view_model_and_every_panel_binds_without_errors()
    {
        var window = Assert.IsType<MainWindow>(App.App.Services.GetRequiredService<Window>());
        var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.Same(App.App.Services.GetRequiredService<MainWindowViewModel>(), vm);
        Assert.True(File.Exists(Path.Combine(TestAppBuilder.DataHome, "Torletec", "torletec.db")));

        // Two equal pictures in a library folder of the App's own database, so that every panel
        // has something to show.
        var folder = Directory.CreateTempSubdirectory("torletec-window-").FullName;
        Images.Draw(Path.Combine(folder, "one.png"), 11);
        // The copy is byte for byte equal, so FindDuplicates has a group to show.
        File.Copy(Path.Combine(folder, "one.png"), Path.Combine(folder, "two.png"));
        var db = App.App.Services.GetRequiredService<TorletecDbContext>();
        db.LibraryFolders.Add(new LibraryFolder { Name = "window", Path = folder, IsEnabled = true, IncludeSubfolders = true });
        await db.SaveChangesAsync();

        window.Show();
        // A count on the fourth navigation item marks the end of the first load, as in
        // Library.OpenAsync.
        await Library.Until(() => vm.NavigationItems[3].Count is not null);
        await vm.ScanCommand.ExecuteAsync(null);
        await Library.Settle();
        await vm.CreateCategoryCommand.ExecuteAsync(null);
        await vm.CreateCollectionCommand.ExecuteAsync(null);
        // Filtering on this test's folder keeps other entries in the App's shared gallery from
        // being picked.
        var first = vm.Images.First(i => i.FilePath.StartsWith(folder));
        vm.SelectImage(first, toggle: false);
        await vm.AddTagToImageCommand.ExecuteAsync("Sky");
        await vm.AssignCategoryCommand.ExecuteAsync(null);
        await vm.AddToCollectionCommand.ExecuteAsync(vm.Collections[0]);
        await vm.SaveCurrentSearchCommand.ExecuteAsync(null);
        vm.OpenAdvancedSearchWithTagCommand.Execute(vm.AllTags.Single(t => t.Name == "Sky"));
        vm.TagSearchText = "s";
        await vm.FindDuplicatesCommand.ExecuteAsync(null);
        await vm.OpenImagePreviewCommand.ExecuteAsync(first);
        await Library.Settle();
        // Runs queued dispatcher jobs so bindings and layout are current before the controls are
        // inspected.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal(5, window.FindControl<Grid>("MainContentGrid")!.ColumnDefinitions.Count);
        Assert.Equal(4, window.FindControl<Grid>("LeftPanelGrid")!.RowDefinitions.Count);
        // One realized container, for the one category created above.
        Assert.Single(window.FindControl<TreeView>("CategoryTree")!.GetRealizedContainers());
        lock (TestAppBuilder.AvaloniaLog)
        {
            // The lock matches the one RecordingSink takes when it adds a line from any thread.
            Assert.DoesNotContain(TestAppBuilder.AvaloniaLog, line => line.Contains("Binding"));
        }

        window.Hide();
        // Stops the background scanning before the scanned folder is deleted.
        vm.StopBackgroundScanning();
        Directory.Delete(folder, true);
    }

    [AvaloniaFact]
    public async Task Closing_writes_the_state_and_the_next_window_restores_thumbnail_size_and_language()
    {
        using var first = new Library();
        var vm = await first.OpenAsync();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.ThumbnailSize = 222;
        vm.SetLanguage("ru");
        // Closing is what writes ui-state.json, so the file is read only after this.
        window.Close();
        try
        {
            Assert.Contains("\"ThumbnailSize\": 222", File.ReadAllText(StatePath));

            // The second Library has its own database and shares only the state file, so the
            // values can come back only from that file.
            using var second = new Library();
            var next = await second.OpenAsync();
            var nextWindow = new MainWindow { DataContext = next };
            nextWindow.Show();
            Assert.Equal((222, "ru"), (next.ThumbnailSize, next.CurrentLanguage));
            // The Russian name of the first item shows that the restored language also reached the
            // texts.
            Assert.Equal("Все изображения", next.NavigationItems[0].Name);
            nextWindow.Close();
        }
        finally
        {
            // Resetting the language and deleting the file lets later tests start in English with
            // no saved state.
            vm.SetLanguage("en");
            File.Delete(StatePath);
        }
    }

    [AvaloniaFact]
    public async Task Open_in_PureRef_hands_the_gallery_to_the_program_on_PATH()
    {
        using var library = new Library().WithFolder();
        var plain = library.Draw("plain.png", 1);
        // A comma in the name checks that such a path reaches the program as one whole path.
        var withComma = library.Draw("sky, evening.png", 2);
        var vm = await library.OpenScannedAsync();
        var log = Path.Combine(library.Root, "pureref.log");
        // The test expects the program found first on PATH to write each path it gets, one per
        // line, to the file named by PUREREF_STUB_LOG.
        using (TemporaryVariable.PathFirst(Path.Combine(RepoRoot, "stubs")))
        using (new TemporaryVariable("PUREREF_STUB_LOG", log))
        {
            await vm.OpenCurrentGalleryInPureRefCommand.ExecuteAsync(null);
        }

        Assert.Equal("Opened 2 image(s) in PureRef", vm.StatusBarText);
        // The program runs apart from the command, so the test waits until both lines are written.
        await Library.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        // Both sides are sorted, so the order in which the paths are handed over does not matter.
        Assert.Equal(new[] { plain, withComma }.Order(), File.ReadAllLines(log).Order());
    }

    private static string RepoRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries to the folder that holds Torletec.slnx, and throws
            // once Parent becomes null at the file-system root.
            while (!File.Exists(Path.Combine(directory.FullName, "Torletec.slnx")))
            {
                directory = directory.Parent!;
            }

            return directory.FullName;
        }
    }
}
