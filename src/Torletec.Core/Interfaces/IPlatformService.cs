namespace Torletec.Core.Interfaces;

public interface IPlatformService
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    Task<bool> MoveToTrashAsync(string path);
    Task<bool> ShowInFileManagerAsync(string path);
    Task<bool> StartProcessAsync(string executablePath, IReadOnlyList<string> arguments);
}
