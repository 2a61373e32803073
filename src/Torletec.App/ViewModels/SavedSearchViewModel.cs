/*
 * Wraps a stored SavedSearch entity so it can be shown and renamed, and defines the SearchQuery
 * shape that is stored as JSON on that entity. Id, QueryJson and GetQuery read the entity each
 * time they are called. UpdateName sets the entity's name and the observable Name together, but
 * does not save anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Torletec.Core.Entities;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torletec.App.ViewModels;

public partial class SavedSearchViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isEditing;

    private readonly SavedSearch _savedSearch;

    public SavedSearchViewModel(SavedSearch savedSearch)
    {
        _savedSearch = savedSearch;
        _name = savedSearch.Name;
    }

    public int Id => _savedSearch.Id;
    public string QueryJson => _savedSearch.QueryJson;

    public SearchQuery? GetQuery()
    {
        return SearchQuery.FromJson(_savedSearch.QueryJson);
    }

    public SavedSearch GetEntity() => _savedSearch;

    public void UpdateName(string newName)
    {
        _savedSearch.Name = newName;
        Name = newName;
    }

    // Default constructor for XAML design time
    public SavedSearchViewModel()
    {
        // This instance has no entity behind it, so only Name and IsEditing are meaningful.
        _savedSearch = null!;
        _name = "Saved Search";
    }
}

public class SearchQuery
{
    public string? SearchText { get; set; }
    public string? NavigationKey { get; set; }
    public List<int> IncludeTagIds { get; set; } = new();
    public List<int> ExcludeTagIds { get; set; } = new();
    public int? CategoryId { get; set; }
    public int? CollectionId { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this);

    public static SearchQuery? FromJson(string json)
    {
        // Malformed JSON, or any other failure while deserializing, gives null instead of an
        // exception.
        try
        {
            return JsonSerializer.Deserialize<SearchQuery>(json);
        }
        catch
        {
            return null;
        }
    }
}
