using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreLin.ViewModels;

/// <summary>
/// Runtime state for one node of a classification tree.
/// </summary>
public class ClassificationNodeViewModel : ObservableObject
{
    private string _name = string.Empty;
    private string? _associatedTemplateName;
    /// <summary>
    /// New nodes start expanded.
    /// </summary>
    private bool _isExpanded = true;
    private bool _isSelected;

    public string Name
    {
        get => _name;
        // SetProperty raises PropertyChanged only when the value actually changes.
        set => SetProperty(ref _name, value);
    }

    /// <summary>
    /// Optional template name linked to this node.
    /// </summary>
    public string? AssociatedTemplateName
    {
        get => _associatedTemplateName;
        set => SetProperty(ref _associatedTemplateName, value);
    }

    /// <summary>
    /// Get-only and never null, so change the tree by adding or removing items, which raises
    /// collection change notifications.
    /// </summary>
    public ObservableCollection<ClassificationNodeViewModel> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// Serializable shape of a classification tree node.
/// </summary>
public class ClassificationNodeDto
{
    public string Name { get; set; } = string.Empty;
    public string? AssociatedTemplateName { get; set; }
    /// <summary>
    /// Defaults to an empty list, so leaf nodes need no null checks.
    /// </summary>
    public List<ClassificationNodeDto> Children { get; set; } = new();
}
