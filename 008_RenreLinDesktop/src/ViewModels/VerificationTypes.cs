using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Enums;

namespace RenreLin.ViewModels;

/// <summary>One structural change (e.g. rename, reorder) made by the operator, shown in the diff list.</summary>
public partial class StructureDiffRow : ObservableObject
{
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _changeText = string.Empty;

    [ObservableProperty]
    private string _kindText = string.Empty;

    [ObservableProperty]
    private bool _isProtected;

    [ObservableProperty]
    private string _badgeColor = "#6B7280";
}

/// <summary>
/// One page-boundary decision point after boundary analysis.
/// Colored badge to the right of a page thumbnail.
/// </summary>
public partial class BreakPointMarker : ObservableObject
{
    public Guid BoundaryId { get; init; }
    public Guid RightRawPageId { get; init; }
    public Guid LeftRawPageId { get; init; }
    public int BoundaryIndex { get; init; }

    [ObservableProperty]
    private BoundaryStatus _status;

    [ObservableProperty]
    private bool _isSplit;

    [ObservableProperty]
    private string _reason = string.Empty;

    [ObservableProperty]
    private string _sourceText = string.Empty;

    /// <summary>Whether the right page would start a new document (cut before it).</summary>
    public bool StartsDocument => IsSplit;

    public string Color => Status switch
    {
        BoundaryStatus.ConfirmedByOperator => "#2563EB",
        BoundaryStatus.AutoSplit    => "#7C3AED",
        BoundaryStatus.AutoSame     => "#16A34A",
        BoundaryStatus.Pending      => "#9CA3AF",
        BoundaryStatus.NeedsMoreEvidence => "#F59E0B",
        BoundaryStatus.NeedsReview    => "#F59E0B",
        _                           => "#9CA3AF",
    };

    public bool NeedsOperatorAttention => Status is BoundaryStatus.NeedsReview
        or BoundaryStatus.NeedsMoreEvidence;
}

public class BreakPresetOption
{
    public BreakPreset Value { get; init; }
    public string DisplayText { get; init; } = string.Empty;
    public string Icon { get; init; } = "DocumentMultiple24";
    public string HelpText { get; init; } = string.Empty;
}
