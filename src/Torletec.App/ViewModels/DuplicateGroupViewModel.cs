/*
 * Holds one duplicate group for display: the shared hash, whether the matches are exact, and a
 * label picked once from the two strings the caller supplies.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Torletec.App.ViewModels;

/// <summary>
/// View model for a group of duplicate images (exact or similar).
/// </summary>
public partial class DuplicateGroupViewModel : ObservableObject
{
    public DuplicateGroupViewModel(string hash, bool isExact, string exactLabel, string similarLabel)
    {
        Hash = hash;
        IsExact = isExact;
        TypeLabel = isExact ? exactLabel : similarLabel;
    }

    public string Hash { get; }
    public bool IsExact { get; }
    public string TypeLabel { get; }

    public ObservableCollection<ImageViewModel> Images { get; } = new();

    /// <summary>
    /// Count is read from Images on demand and raises no change notification of its own.
    /// </summary>
    public int Count => Images.Count;

    [ObservableProperty]
    private bool _isExpanded = true;
}
