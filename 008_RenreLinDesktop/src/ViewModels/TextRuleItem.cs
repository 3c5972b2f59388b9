/*
 * Holds one text break rule as an editable, bindable object. FromModel copies a TextBreakRule into
 * it, the UI edits the generated observable properties, and ToModel builds a new TextBreakRule
 * with names trimmed, blanks replaced by defaults and numbers clamped. The partial change hooks
 * keep the derived IsHardSplit and RoiText in sync, since neither has a backing field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.ViewModels;

public partial class TextRuleItem : ObservableObject
{
    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _pattern = string.Empty;

    [ObservableProperty]
    private int _priority;

    [ObservableProperty]
    private SignalDecision _decision;

    public bool IsHardSplit => Decision == SignalDecision.Split;

    [ObservableProperty]
    private double _minOcrConfidence = 55;

    [ObservableProperty]
    private string _codeGroupName = "code";

    [ObservableProperty]
    private string _typeGroupName = "type";

    [ObservableProperty]
    private string _documentType;

    [ObservableProperty]
    private bool _useTopBand = true;

    [ObservableProperty]
    private double _topBandPercent = 28;

    /// <summary>
    /// Shows the top-band percentage when UseTopBand is set and a localized text otherwise. The two
    /// hooks at the end of the class refresh it.
    /// </summary>
    public string RoiText => UseTopBand
        ? LocalizationService.Instance.Format("sepdI.T004", TopBandPercent)
        : LocalizationService.Instance["SepD.S014"];

    [ObservableProperty]
    private bool _normalizeVietnamese = true;

    [ObservableProperty]
    private bool _ignoreCase = true;

    [ObservableProperty]
    private string _testResult;

    [ObservableProperty]
    private bool _testPassed;

    /// <summary>
    /// A missing Roi and a full-page Roi both give UseTopBand false and the default 28 percent.
    /// Otherwise the band height fraction becomes a percent rounded to one decimal, so H = 0.284
    /// gives 28.4. Null group names fall back to "code" and "type".
    /// </summary>
    public static TextRuleItem FromModel(TextBreakRule rule)
    {
        var item = new TextRuleItem
        {
            IsEnabled = rule.IsEnabled,
            Name = rule.Name,
            Pattern = rule.Pattern,
            Priority = rule.Priority,
            Decision = rule.Decision,
            MinOcrConfidence = rule.MinOcrConfidence,
            CodeGroupName = rule.CodeGroupName ?? "code",
            TypeGroupName = rule.TypeGroupName ?? "type",
            DocumentType = rule.DocumentType,
            UseTopBand = rule.Roi is not null && !rule.Roi.IsFullPage,
            TopBandPercent = rule.Roi is not null && !rule.Roi.IsFullPage ? Math.Round(rule.Roi.H * 100.0, 1) : 28,
            NormalizeVietnamese = rule.NormalizeVietnamese,
            IgnoreCase = rule.IgnoreCase
        };

        return item;
    }

    /// <summary>
    /// MinOcrConfidence is clamped to 0–100, and the band percent is converted to a fraction
    /// clamped to 0.05–1.0, so 2 becomes 0.05 and 150 becomes 1.0. A blank DocumentType is saved as
    /// null, and ApplyToPosition is always written as "any".
    /// </summary>
    public TextBreakRule ToModel() => new()
    {
        IsEnabled = IsEnabled,
        Name = string.IsNullOrWhiteSpace(Name) ? LocalizationService.Instance["SepD.S010"] : Name.Trim(),
        Pattern = Pattern ?? string.Empty,
        Priority = Priority,
        Decision = Decision,
        MinOcrConfidence = Math.Clamp(MinOcrConfidence, 0, 100),
        CodeGroupName = string.IsNullOrWhiteSpace(CodeGroupName) ? "code" : CodeGroupName.Trim(),
        TypeGroupName = string.IsNullOrWhiteSpace(TypeGroupName) ? "type" : TypeGroupName.Trim(),
        DocumentType = string.IsNullOrWhiteSpace(DocumentType) ? null : DocumentType.Trim(),
        Roi = UseTopBand ? RegionOfInterest.TopBand(Math.Clamp(TopBandPercent / 100.0, 0.05, 1.0)) : RegionOfInterest.FullPage(),
        NormalizeVietnamese = NormalizeVietnamese,
        IgnoreCase = IgnoreCase,
        ApplyToPosition = "any"
    };

    /// <summary>
    /// The generated Decision setter calls this hook after a change, and without it bindings to
    /// IsHardSplit would not update.
    /// </summary>
    partial void OnDecisionChanged(SignalDecision value)
    {
        OnPropertyChanged(nameof(IsHardSplit));
    }

    partial void OnUseTopBandChanged(bool value)
    {
        OnPropertyChanged(nameof(RoiText));
    }

    /// <summary>
    /// Both ROI hooks raise RoiText again because its value depends on UseTopBand and
    /// TopBandPercent.
    /// </summary>
    partial void OnTopBandPercentChanged(double value)
    {
        OnPropertyChanged(nameof(RoiText));
    }
}
