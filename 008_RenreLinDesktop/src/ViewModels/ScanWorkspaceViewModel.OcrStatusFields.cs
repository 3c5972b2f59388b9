using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel for the scanner workspace screen.
/// </summary>
public partial class ScanWorkspaceViewModel : ObservableObject
{
    #region === OCR STATUS PROPERTIES ===

    /// <summary>
    /// Bindings are notified only when the generated property is set; writing the backing field
    /// directly raises no change.
    /// </summary>
    [ObservableProperty]
    private double _selectedPageOcrConfidence;

    [ObservableProperty]
    private int _ocrCompletedPagesCount;

    [ObservableProperty]
    private int _ocrPendingPagesCount;

    /// <summary>
    /// Auto OCR and auto metadata start enabled for every new instance of the view model.
    /// </summary>
    [ObservableProperty]
    private bool _isAutoOcrEnabled = true;

    [ObservableProperty]
    private bool _isAutoMetadataEnabled = true;

    [ObservableProperty]
    private bool _isWorkspaceScopePopupOpen;

    [ObservableProperty]
    private string _quickCreateNote = string.Empty;

    /// <summary>
    /// QuickCreateHasError is re-notified with every change to this text, so its bindings refresh
    /// whenever the error is set or cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuickCreateHasError))]
    private string _quickCreateError = string.Empty;

    /// <summary>
    /// Document layers belonging to the selected page.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DocumentLayerViewModel> _currentPageLayers = [];

    /// <summary>
    /// Currently selected layer on the selected page.
    /// </summary>
    [ObservableProperty]
    private DocumentLayerViewModel? _selectedLayer;

    /// <summary>
    /// True while the Layers drawer is open.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OcrDrawerGridLength))]
    [NotifyPropertyChangedFor(nameof(IsRightDrawerOpen))]
    [NotifyPropertyChangedFor(nameof(IsLayersTabActive))]
    [NotifyPropertyChangedFor(nameof(IsOcrTabActive))]
    private bool _isLayersDrawerOpen;

    /// <summary>
    /// Active tab inside the right panel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLayersTabActive))]
    [NotifyPropertyChangedFor(nameof(IsOcrTabActive))]
    private int _selectedRightPanelTab;

    /// <summary>
    /// True while the OCR drawer is open.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OcrDrawerGridLength))]
    [NotifyPropertyChangedFor(nameof(IsRightDrawerOpen))]
    [NotifyPropertyChangedFor(nameof(IsLayersTabActive))]
    [NotifyPropertyChangedFor(nameof(IsOcrTabActive))]
    private bool _isOcrDrawerOpen;

    #endregion
}
