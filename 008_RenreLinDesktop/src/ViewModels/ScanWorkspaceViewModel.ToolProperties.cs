/*
 * Holds the scan workspace's tool and overlay state as bindable properties, with no logic of its
 * own. It covers erase, crop, expand, split, the Roi selection and viewer overlays. The toolkit's
 * source generator writes each partial property's body, which stores the value and raises change
 * notifications so bound views update. The initializers set the starting state. Several modes and
 * options are plain strings, so any code that reads them must compare against these exact texts.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    // =========================================================================
    // Utility tools
    // =========================================================================
    [ObservableProperty] public partial bool IsEraseModeActive { get; set; } = false;
    /// <summary>
    /// Nothing here limits the range, so any clamping of the brush size must happen where the value
    /// is set or used.
    /// </summary>
    [ObservableProperty] public partial int ToolBrushSize { get; set; } = 30;
    [ObservableProperty] public partial string ToolEraseMode { get; set; } = "Draw";
    [ObservableProperty] public partial string ToolEraseShape { get; set; } = "Rectangle";
    [ObservableProperty] public partial int EraseStrokesCount { get; set; } = 0;

    [ObservableProperty] public partial string ToolCropAspectRatio { get; set; } = "Free";
    /// <summary>
    /// This text starts as a zero size and is not computed from the crop here, so whatever changes
    /// the crop must rewrite it.
    /// </summary>
    [ObservableProperty] public partial string ToolCropDimensionsText { get; set; } = "0 × 0";
    [ObservableProperty] public partial string ToolCropFillColor { get; set; } = "White";

    // =========================================================================
    // Expand panel properties
    // =========================================================================
    [ObservableProperty] public partial bool IsExpandFlyoutOpen { get; set; } = false;
    /// <summary>
    /// The paper size is kept as one display label with its millimetre dimensions inside the text,
    /// not as separate numbers.
    /// </summary>
    [ObservableProperty] public partial string ExpandTargetPaperSize { get; set; } = "Letter — 215.9 × 279.4 mm";
    [ObservableProperty] public partial string ExpandAlignment { get; set; } = "Center";
    [ObservableProperty] public partial string ExpandFillColor { get; set; } = "White";
    [ObservableProperty] public partial string ExpandUnit { get; set; } = "mm";

    /// <summary>
    /// The margins default to 10 on each side, in the unit that ExpandUnit names (mm at first).
    /// Changing ExpandUnit does not convert these values here.
    /// </summary>
    [ObservableProperty] public partial double ExpandMarginLeft { get; set; } = 10.0;
    [ObservableProperty] public partial double ExpandMarginTop { get; set; } = 10.0;
    [ObservableProperty] public partial double ExpandMarginRight { get; set; } = 10.0;
    [ObservableProperty] public partial double ExpandMarginBottom { get; set; } = 10.0;

    /// <summary>
    /// This is only a flag. The four margins stay equal only if the code that reads it copies one
    /// side to the others.
    /// </summary>
    [ObservableProperty] public partial bool ExpandLinkAllSides { get; set; } = true;
    [ObservableProperty] public partial string ExpandCurrentDimensionsInfo { get; set; } = "0.0 × 0.0 mm";

    // =========================================================================
    // Split panel properties
    // =========================================================================
    [ObservableProperty] public partial bool IsSplitModeActive { get; set; } = false;
    [ObservableProperty] public partial bool SplitDirectionIsVertical { get; set; } = true;
    [ObservableProperty] public partial double SplitRatio { get; set; } = 50.0;
    [ObservableProperty] public partial string SplitDimensionsText { get; set; } = "0.0 × 0.0 px";

    // =========================================================================
    // Viewer overlay properties
    // =========================================================================
    [ObservableProperty] public partial bool IsSelectorToolActive { get; set; } = false;
    /// <summary>
    /// HasActiveRoi is separate from the four numbers. A region left at 0, 0, 0, 0 and no region at
    /// all are told apart by this flag, not by the values.
    /// </summary>
    [ObservableProperty] public partial bool HasActiveRoi { get; set; } = false;
    [ObservableProperty] public partial int RoiX { get; set; } = 0;
    [ObservableProperty] public partial int RoiY { get; set; } = 0;
    [ObservableProperty] public partial int RoiWidth { get; set; } = 0;
    [ObservableProperty] public partial int RoiHeight { get; set; } = 0;
    /// <summary>
    /// This text mirrors RoiX through RoiHeight but is not derived from them, so any update to
    /// those four must refresh it too.
    /// </summary>
    [ObservableProperty] public partial string RoiInfoText { get; set; } = "X: 0 | Y: 0 | W: 0 | H: 0";

    [ObservableProperty] public partial int ProtectedZoneCount { get; set; } = 0;
    /// <summary>
    /// Like RoiInfoText, this text must be rewritten whenever ProtectedZoneCount changes, because
    /// nothing here links the two.
    /// </summary>
    [ObservableProperty] public partial string ProtectedZoneInfoText { get; set; } = "Soft Mask Erasures: 0";
    [ObservableProperty] public partial bool IsProtectZoneMode { get; set; } = false;
    [ObservableProperty] public partial bool IsRulerVisible { get; set; } = false;
    [ObservableProperty] public partial bool IsMarginGuidesVisible { get; set; } = false;
}
