using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    // ========== AUTO-GENERATED PROPERTIES (DEFAULTS & OBSERVABLE) ==========
    [ObservableProperty] private int _pendingPagesCount;
    [ObservableProperty] private int _needsReviewPagesCount;
    [ObservableProperty] private int _approvedPagesCount;
    [ObservableProperty] private int _rejectedPagesCount;
    [ObservableProperty] private int _blankPagesCount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDeletedPages))]
    [NotifyPropertyChangedFor(nameof(DeletedPagesDisplayText))]
    private int _deletedPagesCount;
    [ObservableProperty] private int _averageDpi;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomPercentText))]
    private double _zoomLevel = 1.0;
    [ObservableProperty] private bool _isFitToView = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSinglePageView))]
    [NotifyPropertyChangedFor(nameof(IsTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(IsContinuousFlowView))]
    [NotifyPropertyChangedFor(nameof(IsSingleOrTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(PageViewWidth))]
    [NotifyPropertyChangedFor(nameof(PageViewHeight))]
    private RenreLin.Domain.Enums.DocumentViewMode _viewMode = RenreLin.Domain.Enums.DocumentViewMode.SinglePage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSinglePageView))]
    [NotifyPropertyChangedFor(nameof(IsTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(IsContinuousFlowView))]
    [NotifyPropertyChangedFor(nameof(IsSingleOrTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(SelectedPageColumn))]
    [NotifyPropertyChangedFor(nameof(CompanionPageColumn))]
    [NotifyPropertyChangedFor(nameof(PageViewWidth))]
    [NotifyPropertyChangedFor(nameof(PageViewHeight))]
    private RenreLin.Domain.Enums.DocumentViewMode _effectiveViewMode = RenreLin.Domain.Enums.DocumentViewMode.SinglePage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPageColumn))]
    [NotifyPropertyChangedFor(nameof(CompanionPageColumn))]
    private bool _isSelectedPageOnLeft = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompanionPageDisplayName))]
    private PageViewModel? _companionPage;
    [ObservableProperty] private ImageSource? _companionImageSource;

    [ObservableProperty] private bool _didSpreadChange;
    [ObservableProperty] private ImageSource? _previewImageSource;

    // Tool Default Parameters
    [ObservableProperty] private double _toolBrightness = 0;
    [ObservableProperty] private double _toolContrast = 0;
    [ObservableProperty] private int _toolDenoiseStrength = 5;
    [ObservableProperty] private double _toolSharpenStrength = 1.0;

    [ObservableProperty] private int _toolResizeWidth = 1920;
    [ObservableProperty] private int _toolResizeHeight = 1080;
    [ObservableProperty] private bool _toolResizeKeepAspectRatio = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CombinedPreviewRotation))]
    private double _toolRotateAngle = 0;
    [ObservableProperty] private bool _toolRotateExpand = true;

    [ObservableProperty] private bool _isAlignmentGridVisible;
    [ObservableProperty] private bool _isFreeRotateFlyoutOpen;
    [ObservableProperty] private bool _isCropModeActive;
}
