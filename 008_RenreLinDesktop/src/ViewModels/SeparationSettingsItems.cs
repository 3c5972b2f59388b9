/*
 * Defines two bindable items for the separation settings screen: an editable barcode break rule
 * and a preset the operator can pick. BarcodeRuleItem copies a domain rule into editable
 * properties with FromModel and builds a new rule from them with ToModel. While editing, the
 * rule's format list is held as one comma-separated string and split back into a list on save.
 * SeparationPresetItem is fixed after creation except for IsApplied.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.ViewModels;

public partial class BarcodeRuleItem : ObservableObject
{
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _pattern = string.Empty;
    [ObservableProperty] private int _priority;
    [ObservableProperty] private SignalDecision _decision;
    [ObservableProperty] private string _codeGroupName = "code";
    [ObservableProperty] private string? _documentType;
    [ObservableProperty] private bool _keepPageInDocument;
    /// <summary>
    /// FromModel joins the formats with ", ". ToModel splits on commas or semicolons, trims each
    /// entry and drops empty ones, so "QR; Code128,," becomes ["QR", "Code128"].
    /// </summary>
    [ObservableProperty] private string _formatsCsv = string.Empty;
    [ObservableProperty] private string? _testResult;
    [ObservableProperty] private bool _testPassed;

    /// <summary>Code formats shown next to the name (a localized fallback when no formats are set).</summary>
    public string FormText => string.IsNullOrWhiteSpace(FormatsCsv) ? LocalizationService.Instance["SepD.S008"] : FormatsCsv;

    /// <summary>
    /// A null CodeGroupName in the model is shown as "code", the same default ToModel writes back
    /// for a blank group.
    /// </summary>
    public static BarcodeRuleItem FromModel(BarcodeBreakRule rule) => new()
    {
        IsEnabled = rule.IsEnabled,
        Name = rule.Name,
        Pattern = rule.Pattern,
        Priority = rule.Priority,
        Decision = rule.Decision,
        CodeGroupName = rule.CodeGroupName ?? "code",
        DocumentType = rule.DocumentType,
        KeepPageInDocument = rule.KeepPageInDocument,
        FormatsCsv = string.Join(", ", rule.Formats),
    };

    /// <summary>
    /// Blank text never reaches the model: a blank Name gets a localized default name, a blank
    /// group becomes "code" and a blank DocumentType becomes null.
    /// </summary>
    public BarcodeBreakRule ToModel() => new()
    {
        IsEnabled = IsEnabled,
        Name = string.IsNullOrWhiteSpace(Name) ? LocalizationService.Instance["SepD.S011"] : Name.Trim(),
        Pattern = Pattern ?? string.Empty,
        Priority = Priority,
        Decision = Decision,
        CodeGroupName = string.IsNullOrWhiteSpace(CodeGroupName) ? "code" : CodeGroupName.Trim(),
        DocumentType = string.IsNullOrWhiteSpace(DocumentType) ? null : DocumentType.Trim(),
        KeepPageInDocument = KeepPageInDocument,
        Formats = (FormatsCsv ?? string.Empty)
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList(),
    };

    /// <summary>
    /// FormText is computed from FormatsCsv and has no notification of its own, so it is raised
    /// here to keep the displayed formats current.
    /// </summary>
    partial void OnFormatsCsvChanged(string value) => OnPropertyChanged(nameof(FormText));
}

/// <summary>A separation preset an operator can pick.</summary>
public class SeparationPresetItem : ObservableObject
{
    /// <summary>Whether this preset is the one currently applied.</summary>
    private bool _isApplied;
    /// <summary>
    /// The only property that raises change notification, since the others can only be set at
    /// creation.
    /// </summary>
    public bool IsApplied { get => _isApplied; set => SetProperty(ref _isApplied, value); }

    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string WhenToUse { get; init; } = string.Empty;
    public string Icon { get; init; } = "Document24";
}
