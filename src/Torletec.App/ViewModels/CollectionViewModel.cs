/*
 * Wraps a collection entity for binding. Name is copied at construction, and selection, editing
 * and image count live only on the view model. UpdateName writes the entity before the bindable
 * Name, so saving that entity later stores the shown name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Torletec.App.ViewModels;

public partial class CollectionViewModel : ObservableObject
{
    private readonly Torletec.Core.Entities.Collection _collection;

    public CollectionViewModel(Torletec.Core.Entities.Collection collection)
    {
        _collection = collection;
        _name = collection.Name;
    }

    public int Id => _collection.Id;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Number of images in this collection.
    /// </summary>
    [ObservableProperty]
    private int? _count;

    public Torletec.Core.Entities.Collection GetEntity() => _collection;

    public void UpdateName(string newName)
    {
        _collection.Name = newName;
        Name = newName;
    }

    /// <summary>Design-time constructor only.</summary>
    public CollectionViewModel()
    {
        _collection = null!;
        _name = "Collection";
    }
}
