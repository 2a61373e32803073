/*
 * A navigation entry whose Name and optional Count notify bound views when they change, while Icon
 * and Key are fixed when it is created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Torletec.App.ViewModels;

public partial class NavigationItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    public required string Icon { get; init; }
    public required string Key { get; init; }

    [ObservableProperty]
    private int? _count;
}
