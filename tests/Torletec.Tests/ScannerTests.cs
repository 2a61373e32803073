/*
 * Runs DirectoryScannerService with the default extensions over a small temporary tree that the
 * constructor builds. The ScanAsync helper drains the asynchronous stream and sorts it by file
 * name, so the tests do not depend on the scanner's yield order. Recorder keeps every progress
 * report in order, which lets a test read the last one.
 */
using Torletec.Core.Interfaces;
using Torletec.Scanner.Services;

namespace Torletec.Tests;

public class ScannerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torletec-scan-").FullName;

    public ScannerTests()
    {
        foreach (var name in new[] { "a.JPG", "b.png", "notes.txt", "sub/c.jpeg", "sub/d.gif.bak" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, name))!);
            // Each file holds its own relative name as text, so its size in bytes equals the
            // name's length, and "a.JPG" gives 5.
            File.WriteAllText(Path.Combine(_root, name), name);
        }
    }

    public void Dispose() => Directory.Delete(_root, true);

    private sealed class Recorder : IProgress<ScanProgress>
    {
        public List<ScanProgress> Reports { get; } = new();
        public void Report(ScanProgress value) => Reports.Add(value);
    }

    private async Task<List<ScannedFile>> ScanAsync(string path, bool includeSubfolders, IProgress<ScanProgress>? progress = null)
    {
        var files = new List<ScannedFile>();
        await foreach (var file in new DirectoryScannerService().ScanAsync(path, includeSubfolders, IScannerService.DefaultExtensions, progress))
        {
            files.Add(file);
        }

        return files.OrderBy(f => f.FileName).ToList();
    }

    [Fact]
    public async Task Scan_finds_wanted_extensions_in_any_case_and_lower_cases_them()
    {
        var files = await ScanAsync(_root, includeSubfolders: false);

        // Only the top folder is read, notes.txt is not a wanted extension, and sub is not
        // entered.
        Assert.Equal(["a.JPG", "b.png"], files.Select(f => f.FileName));
        Assert.Equal([".jpg", ".png"], files.Select(f => f.Extension));
        Assert.Equal(Path.Combine(_root, "a.JPG"), files[0].FilePath);
        Assert.Equal(5, files[0].FileSize);
    }

    [Fact]
    public async Task Scan_enters_subfolders_only_when_asked_and_reports_progress()
    {
        var progress = new Recorder();
        var files = await ScanAsync(_root, includeSubfolders: true, progress);

        // d.gif.bak is not found, so only the final extension ".bak" is matched.
        Assert.Equal(["a.JPG", "b.png", "c.jpeg"], files.Select(f => f.FileName));
        var last = progress.Reports[^1];
        // The last report counts three files and two folders (the root and sub), and its current
        // path is back at the root rather than the last folder entered.
        Assert.Equal((3, 2, _root), (last.FilesFound, last.DirectoriesScanned, last.CurrentPath));
        Assert.Contains(progress.Reports, p => p.CurrentPath == Path.Combine(_root, "sub"));
    }

    [Fact]
    public async Task Scan_of_a_missing_folder_yields_nothing()
    {
        // A folder that does not exist gives an empty stream, not an exception.
        Assert.Empty(await ScanAsync(Path.Combine(_root, "missing"), includeSubfolders: true));
    }
}
