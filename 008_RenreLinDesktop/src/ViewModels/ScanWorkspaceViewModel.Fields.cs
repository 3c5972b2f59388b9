/*
 * Declares the shared state of the scan workspace view model as one part of a partial class:
 * injected services, observable properties, constants and private flags that the other parts read
 * and write. Fields marked [ObservableProperty] become public properties through the
 * CommunityToolkit.Mvvm source generator, and those properties raise PropertyChanged. Each
 * [NotifyPropertyChangedFor] adds a notification for a dependent computed property, so one
 * assignment refreshes several bindings. Plain private fields, such as the bool guards, counters,
 * timers and CancellationTokenSource instances, raise no notifications and start at false, zero or
 * null unless initialized here. The readonly service fields can only be assigned in a constructor
 * or initializer.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Ocr.Tesseract;
using RenreLin.Pdf;
using RenreLin.Persistence;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;

namespace RenreLin.ViewModels;

/// <summary>
/// Reuses existing Scan / OCR / Metadata services.
/// </summary>
public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The null! initializer only silences nullable warnings and leaves the field null, so both
    /// fields must be assigned before first use or any member access throws NullReferenceException.
    /// </summary>
    private DocumentStructureService _structureService = null!;
    private BreakPointPipeline _breakPipeline = null!;
    private IServiceScope? _breakSessionScope;
    private SeparationProfile? _activeBreakProfile;
    private CancellationTokenSource? _reSplitDebounceCts;
    /// <summary>
    /// As a const, the value 700 is inlined into every use; the name reads it as milliseconds.
    /// </summary>
    private const int ReSplitDebounceMs = 700;

    /// <summary>
    /// Setting CanUndoDocumentStructure also raises CanExecuteChanged on
    /// UndoDocumentStructureCommand, so controls bound to that command re-query CanExecute; without
    /// the attribute an undo button could stay disabled after the flag turns true.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UndoDocumentStructureCommand))]
    private bool _canUndoDocumentStructure;

    /// <summary>
    /// These guard flags are plain fields rather than observable properties, so flipping them never
    /// notifies the view; they start false.
    /// </summary>
    private bool _suppressPresetHandler;
    private bool _isLoadingBreakProfile;
    private bool _hasLoadedAutoDocumentBreakSetting;

    // ── Separation Profiles per Batch ─────────────────────────────────────────

    private bool _suppressProfileSelectionHandler;

    /// <summary>
    /// SelectedScanProfile is observable, while the two loading guards below are plain flags that
    /// never reach the view.
    /// </summary>
    [ObservableProperty] private ScanProfile? _selectedScanProfile;
    private bool _isSyncingQuickScanOptionsFromProfile;
    private bool _isLoadingSettings;

    /// <summary>
    /// Starts as a NamingModeOption whose DisplayText is "Profile" and whose other members keep
    /// their defaults, so the property is non-null from construction.
    /// </summary>
    [ObservableProperty] private ScanWorkspaceViewModel.NamingModeOption _workspaceNamingModeOption = new() { DisplayText = "Profile" };
    private DocumentNode? _exportDocumentNode;

    // Unified Export Panel
    [ObservableProperty] private ExportScope _selectedExportScope = ExportScope.AllPages;
    /// <summary>
    /// These counts raise only their own change notification; no dependent property is refreshed
    /// when they change.
    /// </summary>
    [ObservableProperty] private int _totalPagesCount;
    [ObservableProperty] private int _totalDocumentsCount;
    [ObservableProperty] private int _selectedPagesCount;
    /// <summary>
    /// Both naming options start non-null with DisplayText "Default"; pages default to the rule
    /// string "OriginalFileName" and documents, below, to "SequentialDocumentName".
    /// </summary>
    [ObservableProperty]
    private ScanWorkspaceViewModel.NamingRuleOption _selectedPageNamingRuleOption =
        new() { DisplayText = "Default", Rule = "OriginalFileName" };

    [ObservableProperty]
    private ScanWorkspaceViewModel.NamingRuleOption _selectedDocumentNamingRuleOption =
        new() { DisplayText = "Default", Rule = "SequentialDocumentName" };
    [ObservableProperty] private bool _exportOcrTextFiles;
    [ObservableProperty] private bool _enablePdfSecurity;

    // ── Selection + Preview pipeline ──────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CombinedPreviewRotation))]
    [NotifyPropertyChangedFor(nameof(SelectedPageDisplayName))]
    [NotifyPropertyChangedFor(nameof(ActivePageDisplayName))]
    private PageViewModel? _selectedPage;

    /// <summary>
    /// Changing the toast flag also notifies IsIdleStatusVisible, so a view bound to that computed
    /// property is re-evaluated whenever the toast shows or hides.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdleStatusVisible))]
    private bool _isStatusToastVisible;

    /// <summary>
    /// The language allows these readonly dependencies to be assigned only in a constructor or
    /// field initializer, so they cannot be swapped after construction.
    /// </summary>
    private readonly ProjectService _projectService;
    private readonly Wpf.Ui.INavigationService _navigationService;
    private readonly BatchService _batchService;
    private readonly OcrService _ocrService;
    private readonly MetadataService _metadataService;
    private readonly IPageRepository _pageRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IStorageService _storageService;
    private readonly ActiveSessionService _activeSessionService;
    private readonly ScannerService _scannerService;
    private readonly ScannerStatusService _scannerStatusService;
    private readonly SearchService _searchService;
    private readonly ScanProfileService _scanProfileService;
    private readonly IAppSettingsService _appSettingsService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AppDbContext _dbContext;
    private readonly PdfGenerator _pdfGenerator;
    private readonly WordGenerator _wordGenerator;
    private readonly TiffGenerator _tiffGenerator;
    private readonly ExcelDocumentGenerator _excelDocumentGenerator;
    /// <summary>
    /// Fully qualified because System.ComponentModel, imported above, also defines a LicenseManager
    /// type; the bare name would be ambiguous with RenreLin.License.
    /// </summary>
    private readonly RenreLin.License.LicenseManager _licenseManager;
    /// <summary>
    /// The timer starts null and must be created before it can be started or stopped.
    /// </summary>
    private DispatcherTimer? _statusToastTimer;
    /// <summary>
    /// Compile-time limits of 500 and 20; as consts they are inlined into every use.
    /// </summary>
    private const int MaxOcrCacheSize = 500;
    private const int MaxUndoDepth = 20;
    private bool _isLoadingPages;
    private bool _isSwitchingProjectBatches;
    private bool _isBulkExpandingDocuments;
    private int _loadPagesRequestVersion;
    private CancellationTokenSource? _autoScanStopCts;
    /// <summary>
    /// Keeping the handler instances lets the same delegate objects be passed to -= later; a
    /// freshly written lambda would not match and would leave the subscription attached.
    /// </summary>
    private PropertyChangedEventHandler? _localizationPropertyChangedHandler;
    private EventHandler? _localizationLanguageChangedHandler;

    /// <summary>
    /// Selecting a project notifies eight dependents: the two scope texts, the two
    /// project-and-batch flags, IsQuickCreateBatchOnly and the three quick-create texts.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeDisplayText))]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeToolTipText))]
    [NotifyPropertyChangedFor(nameof(HasProjectAndBatch))]
    [NotifyPropertyChangedFor(nameof(HasNoProjectOrBatch))]
    [NotifyPropertyChangedFor(nameof(IsQuickCreateBatchOnly))]
    [NotifyPropertyChangedFor(nameof(QuickCreateTitle))]
    [NotifyPropertyChangedFor(nameof(QuickCreateDescription))]
    [NotifyPropertyChangedFor(nameof(QuickCreateActionText))]
    private Project? _selectedProject;
    /// <summary>
    /// SelectedBatch notifies only the four scope properties, a subset of SelectedProject's list,
    /// so a batch change does not refresh the quick-create texts through these attributes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeDisplayText))]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeToolTipText))]
    [NotifyPropertyChangedFor(nameof(HasProjectAndBatch))]
    [NotifyPropertyChangedFor(nameof(HasNoProjectOrBatch))]
    private Batch? _selectedBatch;
    /// <summary>
    /// The document and node selections are independent observable properties with no dependents
    /// declared here.
    /// </summary>
    [ObservableProperty] private Document? _selectedDocument;
    [ObservableProperty] private DocumentNode? _selectedDocumentNode;
    /// <summary>
    /// The three processing-page counts and HasSelectedDeletedPages are stored separately; no
    /// attribute links the flag to SelectedDeletedProcessingPagesCount, so both must be set for
    /// them to agree.
    /// </summary>
    [ObservableProperty] private int _selectedProcessingPagesCount;
    [ObservableProperty] private int _selectedActiveProcessingPagesCount;
    [ObservableProperty] private int _selectedDeletedProcessingPagesCount;
    [ObservableProperty] private bool _hasSelectedDeletedPages;
    /// <summary>
    /// The collection and its handler are kept together so the handler can be detached from exactly
    /// the collection it was attached to, even after the page collection reference changes.
    /// </summary>
    private ObservableCollection<PageViewModel>? _subscribedPages;
    private NotifyCollectionChangedEventHandler? _pagesCollectionChangedHandler;

    [ObservableProperty] private bool _isScannerDeviceErrorVisible;
    [ObservableProperty] private bool _showDeletedPages;

    // ── Multi-page preview state machine ────────────────────────────

    /// <summary>Which layout the preview pane should render.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSinglePageView))]
    [NotifyPropertyChangedFor(nameof(IsTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(IsContinuousFlowView))]
    [NotifyPropertyChangedFor(nameof(IsSingleOrTwoPagesView))]
    [NotifyPropertyChangedFor(nameof(SelectedPageColumn))]
    [NotifyPropertyChangedFor(nameof(CompanionPageColumn))]
    [NotifyPropertyChangedFor(nameof(PageViewWidth))]
    [NotifyPropertyChangedFor(nameof(PageViewHeight))]
    private DocumentViewMode _effectiveViewMode;

    /// <summary>Secondary page shown in the "Two Pages" grid.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompanionPageDisplayName))]
    private PageViewModel? _companionPage;

    /// <summary>Preview image of the companion page (may be null).</summary>
    [ObservableProperty] private System.Windows.Media.ImageSource? _companionImageSource;

    // Saved state so the Edit panel can restore it after auto-dropping
    private Guid? _lastSelectedPageId;
    private PageViewModel? _lastActivePage;
    /// <summary>
    /// The tree-side selection is held in plain fields apart from SelectedPage and
    /// SelectedDocumentNode, so setting it does not fire their change notifications.
    /// </summary>
    private PageViewModel? _treeSelectedPage;
    private DocumentNode? _treeSelectedDocumentNode;
    private DocumentViewMode? _previousViewModeBeforeEdit;   // ◄ restored on collapse

    /// <summary>Preview image of the currently selected page (may be null).</summary>
    [ObservableProperty] private System.Windows.Media.ImageSource? _previewImageSource;

    // ── OCR Formatted (Outlook-style Word tab) ───────────────────────────

    [ObservableProperty] private bool _isOcrFormattedTabSelected;
    /// <summary>
    /// FlowDocument is a WPF DispatcherObject bound to the thread that created it, so it has to be
    /// built and assigned on the UI thread.
    /// </summary>
    [ObservableProperty] private System.Windows.Documents.FlowDocument? _ocrFormattedDocument;

    /// <summary>
    /// One assignment of this count notifies both HasOcrLowConfidenceWords and
    /// OcrLowConfidenceText, so both derived displays follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOcrLowConfidenceWords))]
    [NotifyPropertyChangedFor(nameof(OcrLowConfidenceText))]
    private int _ocrLowConfidenceWordCount;

    private OcrResult? _lastOcrResult;

    // ── Page list + statistics ──────────────────────────────────

    [ObservableProperty] private int _totalPages;
    [ObservableProperty] private int _needsReviewPagesCount;
    [ObservableProperty] private int _approvedPagesCount;
    [ObservableProperty] private int _rejectedPagesCount;
    [ObservableProperty] private int _blankPagesCount;
    /// <summary>
    /// One assignment refreshes both HasDeletedPages and DeletedPagesDisplayText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDeletedPages))]
    [NotifyPropertyChangedFor(nameof(DeletedPagesDisplayText))]
    private int _deletedPagesCount;
    [ObservableProperty] private int _averageDpi;

    // ── Image Tools Preview State ────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CombinedPreviewRotation))]
    private double _toolRotateAngle;

    [ObservableProperty] private bool _isAlignmentGridVisible;
    [ObservableProperty] private bool _isFreeRotateFlyoutOpen;

    /// <summary>
    /// This is a plain double, unlike ToolRotateAngle, so changing it raises nothing; among the
    /// attributes here only SelectedPage and ToolRotateAngle refresh CombinedPreviewRotation.
    /// </summary>
    private double _inMemoryPreviewRotation;

    // ── Crop Editing state ─────────────────────────────────────────────────
    [ObservableProperty] private bool _isCropModeActive;
    [ObservableProperty] private bool _isEraseModeActive;
    [ObservableProperty] private int _eraseStrokesCount;

    [ObservableProperty] private bool _isExpandFlyoutOpen;

    // ── Split Webpage Editor state ──────────────────────────────────────────
    [ObservableProperty] private bool _isSplitModeActive;

    [ObservableProperty] private bool _isSelectorToolActive;
    /// <summary>
    /// HasActiveRoi is stored apart from the four ROI integers below, so it must be set explicitly
    /// to match them.
    /// </summary>
    [ObservableProperty] private bool _hasActiveRoi;

    [ObservableProperty] private int _roiX;

    [ObservableProperty] private int _roiY;

    [ObservableProperty] private int _roiWidth;

    [ObservableProperty] private int _roiHeight;

    [ObservableProperty] private int _protectedZoneCount;

    [ObservableProperty] private bool _isProtectZoneMode;

    [ObservableProperty] private bool _isMarginSafeShadingVisible;
    [ObservableProperty] private bool _isMarginFlyoutOpen;
    
    // ── Original vs Processed Preview Toggle ──────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagePreviewSource))]
    [NotifyPropertyChangedFor(nameof(CurrentPageImageStatusText))]
    [NotifyPropertyChangedFor(nameof(IsCurrentPageProcessed))]
    private bool _isShowingOriginal;

    // ── Auto Intel + Live Scanning State ──────────────────────────
    [ObservableProperty] private bool _isAutoProcessEnabled = true;
    [ObservableProperty] private bool _isAutoScanEnabled;
    /// <summary>
    /// Starts at 5, with minutes as the unit by its name; IsAutoProcessEnabled above starts true,
    /// while auto scan and folder watch start off.
    /// </summary>
    [ObservableProperty] private int _autoScanIdleTimeoutMinutes = 5;
    [ObservableProperty] private bool _isAutoScanWaitingForPaper;
    [ObservableProperty] private bool _isFolderWatchEnabled;
    [ObservableProperty] private bool _folderWatchIncludeSubfolders;
    [ObservableProperty] private int _folderWatchIngestedFiles;
    [ObservableProperty] private int _folderWatchIngestedPages;
    /// <summary>
    /// Setting the failure count notifies HasFailedProcessingPages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailedProcessingPages))]
    private int _failedProcessingPageCount;
    [ObservableProperty] private ProcessingProfile? _selectedProcessingProfile;

    // ── Quality Control (QC) Dashboard State ───────────────────────────────
    [ObservableProperty] private bool _qcIsBlurry;
    [ObservableProperty] private bool _qcIsSkewed;
    [ObservableProperty] private bool _qcIsBlank;
    [ObservableProperty] private bool _qcIsLowContrast;
    [ObservableProperty] private bool _qcHasBorderIssue;
    [ObservableProperty] private bool _qcIsWrongOrientation;
    /// <summary>
    /// HasQcWarnings is its own stored flag; no attribute ties it to the six Qc flags above, so
    /// changing one of them does not update it.
    /// </summary>
    [ObservableProperty] private bool _hasQcWarnings;

    // --- Scanner state ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScanners))]
    [NotifyPropertyChangedFor(nameof(HasNoScanner))]
    [NotifyPropertyChangedFor(nameof(SelectedScannerDisplayName))]
    private ScannerInfo? _selectedScanner;

    /// <summary>
    /// IsScanning refreshes CanScan, CanCancelScan and IsAutoScanActive; CanScan is also notified
    /// by IsRefreshingScanners below, so it is re-read when either changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanScan))]
    [NotifyPropertyChangedFor(nameof(CanCancelScan))]
    [NotifyPropertyChangedFor(nameof(IsAutoScanActive))]
    private bool _isScanning;

    private int _activeScanOperations;

    /// <summary>
    /// Besides CanScan, refreshing scanners notifies ShowScannerSetupHint, which is also notified
    /// by IsScannerSetupHintDismissed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanScan))]
    [NotifyPropertyChangedFor(nameof(ShowScannerSetupHint))]
    private bool _isRefreshingScanners;
    [ObservableProperty] private double _scanProgressPercent;

    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// Both IsExporting and LastExportPath notify HasExportResult, so it is re-read when an export
    /// flag flips or a path is recorded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportResult))]
    private bool _isExporting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportResult))]
    private string? _lastExportPath;

    [ObservableProperty]
    private bool _isExportNotificationVisible;

    private DispatcherTimer? _exportNotificationTimer;

    // --- OCR state ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOcr))]
    private bool _isOcrRunning;

    /// <summary>
    /// The import and image-processing flags raise only their own notifications, and
    /// ImportProgressPercent is a double with no range enforced in this part.
    /// </summary>
    [ObservableProperty] private bool _isImportingFiles;
    [ObservableProperty] private double _importProgressPercent;
    [ObservableProperty] private bool _isImageProcessing;

    // --- Workspace Scope & Quick Create state ---
    [ObservableProperty] private bool _isQuickCreateOpen;
    /// <summary>
    /// Changing the reference batch, null included, refreshes CanCloneQuickCreateConfig and
    /// QuickCreateCloneHint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCloneQuickCreateConfig))]
    [NotifyPropertyChangedFor(nameof(QuickCreateCloneHint))]
    private Batch? _quickCreateReferenceBatch;
    /// <summary>
    /// Busy state notifies CanUseQuickCreate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseQuickCreate))]
    private bool _isQuickCreateBusy;

    // --- Scanner setup hint ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowScannerSetupHint))]
    private bool _isScannerSetupHintDismissed;

    // --- Advanced options panel ---
    [ObservableProperty] private bool _isAdvancedOptionsOpen;

    // Cached last-known scanner for hardware-change recovery
    private ScannerInfo? _lastKnownSelectedScanner;
    /// <summary>
    /// Like the cached scanner above, this flag is a plain field, so it carries state between calls
    /// without touching bindings or the SelectedScanner selection.
    /// </summary>
    private bool _pendingHardwareChangeRefresh;

    // --- Selection cancellation ---
    private CancellationTokenSource? _selectionCancellationSource;

    // --- Debounced aggregate refresh / ocr formatted full rebuild ---
    private bool _isApplyingOcrResultForDisplay;
    private bool _ocrFormattedRebuildQueued;

    private bool _aggregateUiRefreshScheduled;

    // --- Empty document cleanup ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEmptyDocuments))]
    [NotifyPropertyChangedFor(nameof(CleanupEmptyDocumentsText))]
    private int _emptyDocumentCount;

    // --- ThirdPanel layout (Page Info / Layers / OCR drawers) ---
    [ObservableProperty] private bool _isPageInfoVisible;

    // --- ThirdPanel (Layers / OCR / Metadata drawer) state ---
    [ObservableProperty] private int _selectedDrawerTabIndex;
    [ObservableProperty] private bool _hasExtractionOutcome;
    [ObservableProperty] private MetadataTemplate? _selectedMetadataTemplate;
    [ObservableProperty] private bool _hasValidationErrors;
    [ObservableProperty] private bool _isSpecialDocument;
    [ObservableProperty] private bool _isSavingMetadata;
    [ObservableProperty] private bool _isMetadataVisualOverlayVisible;
    private bool _isSynchronizingTemplate;

    // --- Page naming template ---
    private const string NamingTemplateSettingKey = "ScanWorkspace.PageNamingTemplate";
    /// <summary>
    /// These flags start false and sit beside NamingTemplateSettingKey, whose string is the key for
    /// the page naming template setting.
    /// </summary>
    private bool _namingTemplateLoaded;
    private bool _suppressNamingTemplatePersist;
    [ObservableProperty] private bool _applyNamingModeToExistingPages;
    private PageViewModel? _inlineRenamingPage;

    // ── Page Ordering & Sort State ──────────────────────────────────
    private Guid _pageOrderBatchId;
    private const string PageOrderScopeBatch = "Batch";
    /// <summary>
    /// The fallback minimum confidence is 0.5; the page-order keys below share the
    /// "ScanWorkspace.PageOrder." prefix and, with NamingTemplateSettingKey, the wider
    /// "ScanWorkspace." prefix, which groups these settings under one name.
    /// </summary>
    private const double DefaultPageOrderMinConfidence = 0.5;
    private const string PageOrderHeaderRatioKey = "ScanWorkspace.PageOrder.HeaderRatio";
    private const string PageOrderFooterRatioKey = "ScanWorkspace.PageOrder.FooterRatio";
    private const string PageOrderMinDetectedRatioKey = "ScanWorkspace.PageOrder.MinDetectedRatio";
    private const string PageOrderMinConfidenceKey = "ScanWorkspace.PageOrder.MinConfidence";
    private const string PageOrderRequireIsolatedKey = "ScanWorkspace.PageOrder.RequireIsolated";
    [ObservableProperty] private double _pageOrderProgress;
    [ObservableProperty] private bool _isPageOrderAnalysisRunning;

    [ObservableProperty] private bool _isShortcutOverlayVisible;

    /// <summary>
    /// The scan statistics state is made of plain nullable or default-valued fields that raise no
    /// notifications; the last UI tick is a long, so large tick counts fit.
    /// </summary>
    private ScanStatisticsCollector? _scanStatisticsCollector;
    private Guid? _scanStatisticsDocumentId;
    private int _scanStatisticsPagesSinceUi;
    private long _scanStatisticsLastUiTick;
    private DispatcherTimer? _scanStatisticsTimer;
    private CancellationTokenSource? _scanStatisticsRestoreCts;
    /// <summary>
    /// Plain guard flag that starts false and raises no notification.
    /// </summary>
    private bool _isApplyingHistory;
}
