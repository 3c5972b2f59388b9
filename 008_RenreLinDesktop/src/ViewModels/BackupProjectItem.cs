/*
 * Represents one project in a backup selection list, with fixed identity fields and an observable
 * selection flag.
 */
namespace RenreLin.ViewModels;


using System;
using CommunityToolkit.Mvvm.ComponentModel;

public partial class BackupProjectItem : ObservableObject
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Joins code and name with an em dash, so code A1 and name Site gives "A1 — Site".
    /// </summary>
    public string DisplayText => $"{Code} — {Name}";
}
