using System.Diagnostics;
using Microsoft.VisualBasic.FileIO;
using Torletec.Core.Interfaces;

namespace Torletec.Platform.Services;

public class PlatformService : IPlatformService
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public Task<bool> MoveToTrashAsync(string path) => Task.Run(() =>
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                return !File.Exists(path);
            }

            return MoveToFreedesktopTrash(Path.GetFullPath(path));
        }
        catch
        {
            return false;
        }
    });

    /// <summary>
    /// The freedesktop.org trash: the file goes to Trash/files and a NAME.trashinfo in Trash/info
    /// records where it came from and when. The info file is created first, as the reservation of
    /// the name.
    /// </summary>
    private static bool MoveToFreedesktopTrash(string path)
    {
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(dataHome))
        {
            dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }

        var filesDir = Path.Combine(dataHome, "Trash", "files");
        var infoDir = Path.Combine(dataHome, "Trash", "info");
        Directory.CreateDirectory(filesDir);
        Directory.CreateDirectory(infoDir);

        var fileName = Path.GetFileName(path);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var escapedPath = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        var info = $"[Trash Info]\nPath={escapedPath}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n";

        for (var attempt = 1; ; attempt++)
        {
            var name = attempt == 1 ? fileName : $"{stem}.{attempt}{extension}";
            var infoPath = Path.Combine(infoDir, name + ".trashinfo");
            var trashedPath = Path.Combine(filesDir, name);
            if (File.Exists(trashedPath) || Directory.Exists(trashedPath))
            {
                continue;
            }

            try
            {
                using var infoFile = new FileStream(infoPath, FileMode.CreateNew, FileAccess.Write);
                infoFile.Write(System.Text.Encoding.UTF8.GetBytes(info));
            }
            catch (IOException) when (File.Exists(infoPath))
            {
                continue;
            }

            try
            {
                File.Move(path, trashedPath);
                return true;
            }
            catch
            {
                File.Delete(infoPath);
                return false;
            }
        }
    }

    public Task<bool> ShowInFileManagerAsync(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return StartProcessAsync("explorer", ["/select,", path]);
        }

        return StartProcessAsync("xdg-open", [Path.GetDirectoryName(path) ?? path]);
    }

    /// <summary>
    /// The arguments reach the program as they are, without a shell; the program is not waited for.
    /// </summary>
    public Task<bool> StartProcessAsync(string executablePath, IReadOnlyList<string> arguments)
    {
        var startInfo = new ProcessStartInfo(executablePath) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo);
            return Task.FromResult(process is not null);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }
}
