/*
 * Presents a library folder as a row in the settings list, with an image count fixed at
 * construction and an editable enabled flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Torletec.App.ViewModels;

public partial class FolderItemViewModel : ObservableObject
{
    private readonly Torletec.Core.Entities.LibraryFolder _folder;

    public FolderItemViewModel(Torletec.Core.Entities.LibraryFolder folder, int imageCount)
    {
        _folder = folder;
        ImageCount = imageCount;
        // IsEnabled is a snapshot of the entity, so the toggle command copies the saved value back
        // here.
        _isEnabled = folder.IsEnabled;
    }

    public int Id => _folder.Id;
    public string Name => _folder.Name;
    public string Path => _folder.Path;
    public int ImageCount { get; }

    [ObservableProperty]
    private bool _isEnabled;
}
