/*
 * Wraps a category entity for a bindable tree. Id and ParentId are read from the entity, Name is
 * copied once into an observable field, and callers fill Children with nested wrappers. Renames go
 * through UpdateName so that the entity and the bound property stay in step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Torletec.App.ViewModels;

public partial class CategoryViewModel : ObservableObject
{
    private readonly Torletec.Core.Entities.Category _category;

    public CategoryViewModel(Torletec.Core.Entities.Category category)
    {
        _category = category;
        // Name is a copy, so a later change made directly to the entity's name is not shown unless
        // UpdateName is used.
        _name = category.Name;
    }

    public int Id => _category.Id;
    public int? ParentId => _category.ParentId;
    public ObservableCollection<CategoryViewModel> Children { get; } = new();

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Number of images in this category.
    /// </summary>
    [ObservableProperty]
    private int? _count;

    public Torletec.Core.Entities.Category GetEntity() => _category;

    public void UpdateName(string newName)
    {
        _category.Name = newName;
        Name = newName;
    }

    /// <summary>Design-time constructor only.</summary>
    public CategoryViewModel()
    {
        _category = null!;
        _name = "Category";
    }
}
