/*
 * Wraps a Tag entity for binding. Id and UsageCount read straight from the entity. Name is copied
 * once when the object is built, and later edits to it are not written back. UpdateUsageCount
 * writes to the entity and notifies bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Torletec.Core.Entities;

namespace Torletec.App.ViewModels;

public partial class TagViewModel : ObservableObject
{
    private readonly Tag _tag;
    
    public int Id => _tag.Id;
    public int UsageCount => _tag.UsageCount;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool? _filterState;

    public TagViewModel(Tag tag)
    {
        _tag = tag;
        _name = tag.Name;
    }

    public Tag GetEntity() => _tag;

    public void UpdateUsageCount(int count)
    {
        _tag.UsageCount = count;
        OnPropertyChanged(nameof(UsageCount));
    }

    /// <summary>
    /// No entity backs an instance built this way, and Name gets a fixed value.
    /// </summary>
    public TagViewModel() 
    {
        _tag = null!;
        _name = "Tag";
    }
}
