namespace Torletec.Core.Interfaces;

public record ScannedFile(string FilePath, string FileName, string Extension, long FileSize, DateTime CreatedAt, DateTime ModifiedAt);

public record ScanProgress(int FilesFound, int DirectoriesScanned, string CurrentPath);

public interface IScannerService
{
    /// <summary>
    /// Image extensions, with their dot, that the imaging code can decode; matched ignoring case.
    /// </summary>
    static IReadOnlySet<string> DefaultExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"
    };

    IAsyncEnumerable<ScannedFile> ScanAsync(
        string path,
        bool includeSubfolders,
        IReadOnlySet<string> extensions,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
