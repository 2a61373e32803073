/*
 * Read-only wrapper that reads a library folder's values from the entity on every access and
 * raises no change notifications.
 */
using Torletec.Core.Entities;

namespace Torletec.App.ViewModels;

public class LibraryFolderViewModel
{
    private readonly LibraryFolder _folder;

    public LibraryFolderViewModel(LibraryFolder folder)
    {
        _folder = folder;
    }

    public int Id => _folder.Id;
    public string Name => _folder.Name;
    public string Path => _folder.Path;
    public bool IsEnabled => _folder.IsEnabled;
}
