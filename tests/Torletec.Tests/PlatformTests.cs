/*
 * Tests PlatformService against the real file system: it moves files to the freedesktop trash
 * under a redirected XDG_DATA_HOME, and it starts a program found on PATH. Each instance works in
 * its own temporary root, which Dispose deletes, and TemporaryVariable puts back any environment
 * variable it changes.
 */
using Torletec.Platform.Services;

namespace Torletec.Tests;

public class PlatformTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torletec-platform-").FullName;
    private readonly PlatformService _service = new();

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Trash_takes_two_files_of_one_name_with_their_trashinfo_and_refuses_a_missing_file()
    {
        var dataHome = Path.Combine(_root, "data");
        // The trash follows XDG_DATA_HOME, so trashed files land under _root and not in the user's
        // own trash.
        using var dataHomeVariable = new TemporaryVariable("XDG_DATA_HOME", dataHome);
        // The same name in two folders makes the second trash need another name in Trash/files,
        // and the space and comma test percent-encoding.
        var first = Path.Combine(_root, "one", "photo, 1.png");
        var second = Path.Combine(_root, "two", "photo, 1.png");
        foreach (var path in new[] { first, second })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, path);
        }

        Assert.True(await _service.MoveToTrashAsync(first));
        Assert.True(await _service.MoveToTrashAsync(second));

        Assert.False(File.Exists(first) || File.Exists(second));
        // The test expects the second copy to get a longer name, so sorting by length puts the
        // first-trashed file first.
        var trashed = Directory.GetFiles(Path.Combine(dataHome, "Trash", "files")).OrderBy(p => p.Length).ToList();
        Assert.Equal([first, second], trashed.Select(File.ReadAllText));
        foreach (var (file, source) in trashed.Zip([first, second]))
        {
            var info = File.ReadAllLines(Path.Combine(dataHome, "Trash", "info", Path.GetFileName(file) + ".trashinfo"));
            Assert.Equal("[Trash Info]", info[0]);
            // For example, ".../one/photo, 1.png" must be written as ".../one/photo%2C%201.png".
            Assert.Equal("Path=" + source.Replace(" ", "%20").Replace(",", "%2C"), info[1]);
            Assert.StartsWith("DeletionDate=" + DateTime.Now.ToString("yyyy-MM-dd"), info[2]);
        }

        Assert.False(await _service.MoveToTrashAsync(first));
    }

    [Fact]
    public async Task A_program_on_PATH_receives_its_arguments_unchanged_and_a_missing_one_is_refused()
    {
        var output = Path.Combine(_root, "args.txt");
        Programs.WriteArgumentRecorder(_root, "record-args", output);

        using (TemporaryVariable.PathFirst(_root))
        {
            // Each argument must arrive literally, one per line, with no splitting on spaces,
            // semicolons or commas and no expansion of $HOME.
            Assert.True(await _service.StartProcessAsync("record-args", ["-c", "load;/a b/c,,d.png,/e.png", "$HOME"]));
        }

        // The start call does not wait for the script to finish, so poll until printf has written
        // the final newline.
        await Library.Until(() => File.Exists(output) && File.ReadAllText(output).EndsWith('\n'));
        Assert.Equal(["-c", "load;/a b/c,,d.png,/e.png", "$HOME"], File.ReadAllLines(output));

        Assert.False(await _service.StartProcessAsync(Path.Combine(_root, "no-such-program"), []));
    }
}
