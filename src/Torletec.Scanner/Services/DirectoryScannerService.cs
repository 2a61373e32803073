/*
 * Streams files from a directory, and optionally its subfolders, as ScannedFile records holding
 * each file's size and UTC timestamps. Files are filtered by extension. Progress is reported each
 * time the folder changes and once more at the end, and the loop yields control after every
 * hundredth file.
 */
using Torletec.Core.Interfaces;

namespace Torletec.Scanner.Services;

public class DirectoryScannerService : IScannerService
{
    public async IAsyncEnumerable<ScannedFile> ScanAsync(
        string path,
        bool includeSubfolders,
        IReadOnlySet<string> extensions,
        IProgress<ScanProgress>? progress = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A missing root ends the sequence empty, with no progress report.
        if (!Directory.Exists(path)) yield break;

        var filesFound = 0;
        var folders = 0;
        var currentDirectory = string.Empty;

        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(path, "*", new EnumerationOptions
            {
                RecurseSubdirectories = includeSubfolders,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System
            });
        }
        catch
        {
            yield break;
        }

        foreach (var filePath in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var extension = Path.GetExtension(filePath);
            // The set is checked with the extension as found, dot included; only the stored copy
            // is lowercased.
            if (!extensions.Contains(extension)) continue;

            var directory = Path.GetDirectoryName(filePath) ?? string.Empty;

            // This counts changes between consecutive matching files, and the report carries the
            // file count from before this file.
            if (directory != currentDirectory)
            {
                currentDirectory = directory;
                folders++;
                progress?.Report(new ScanProgress(filesFound, folders, directory));
            }

            ScannedFile? scannedFile = null;
            try
            {
                var info = new FileInfo(filePath);
                scannedFile = new ScannedFile(
                    filePath,
                    info.Name,
                    extension.ToLowerInvariant(),
                    info.Length,
                    info.CreationTimeUtc,
                    info.LastWriteTimeUtc);
                filesFound++;
            }
            catch
            {
                // A file whose metadata can't be read is skipped and not counted.
                continue;
            }

            if (scannedFile is not null)
                yield return scannedFile;

            if (filesFound % 100 == 0)
                await Task.Yield();
        }

        // The closing report names the root path, not the last folder.
        progress?.Report(new ScanProgress(filesFound, folders, path));
    }
}
