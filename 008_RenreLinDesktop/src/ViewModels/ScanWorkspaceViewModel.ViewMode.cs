/*
 * Holds scan workspace view state as toolkit-generated observable properties: the pending page
 * count, the document view mode (single page at first) and a tool brightness that starts at zero.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    // ========== AUTO-GENERATED PROPERTIES (DEFAULTS & OBSERVABLE) ==========
    [ObservableProperty] private int _pendingPagesCount;

    /// <summary>
    /// A ViewMode change also raises change notifications for the four view-mode flags and for
    /// PageViewWidth and PageViewHeight, so bindings to those derived values refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSinglePageView))]
    [NotifyPropertyChangedFor(nameof(IsTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(IsContinuousFlowView))]
    [NotifyPropertyChangedFor(nameof(IsSingleOrTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(PageViewWidth))]
    [NotifyPropertyChangedFor(nameof(PageViewHeight))]
    private RenreLin.Domain.Enums.DocumentViewMode _viewMode = RenreLin.Domain.Enums.DocumentViewMode.SinglePage;

    // Tool Default Parameters
    [ObservableProperty] private double _toolBrightness = 0;

}
