/*
 * Declares the workspace view model's state and builds it. Most fields carry CommunityToolkit's
 * ObservableProperty, which generates a public notifying property, and NotifyPropertyChangedFor
 * cascades change notifications to dependent computed properties defined in the other part of the
 * class. Option lists for presets, scan sources, page limits, naming rules and export formats are
 * built from localized strings once, when the instance is created. Semaphores, caches keyed by
 * page id and undo stacks hold state shared across the class's asynchronous work. The constructor
 * stores the injected services, subscribes to the auto-scan coordinator and watch-folder inbox,
 * picks a default naming rule, starts loading processing profiles and attaches the localization
 * handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.License;
using RenreLin.Pdf;
using RenreLin.Persistence;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;
using Wpf.Ui;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// A SemaphoreSlim with a count of 1 serves as an async mutex, so only one structure apply runs
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _structureApplyLock = new(1, 1);
    private string _lastShownBreakWarning = string.Empty;

    // Smart Structure Detection Toggles
    [ObservableProperty]
    private bool _isAutoDocumentBreakEnabled = true;

    [ObservableProperty]
    private bool _isBreakByQrSeparatorEnabled = true;

    /// <summary>
    /// Defaults for the document-break settings: break detection enabled, QR separators enabled,
    /// and a consecutive blank-page count of 1.
    /// </summary>
    [ObservableProperty]
    private int _breakBlankPageConsecutiveCount = 1;

    // Auto-Signal Break Settings
    [ObservableProperty]
    private bool _breakBlankPageDuplexGuard = true;

    /// <summary>
    /// Both thresholds are fractions between 0 and 1, with the split threshold set above the keep
    /// threshold.
    /// </summary>
    [ObservableProperty]
    private double _breakAutoSplitThreshold = 0.85;

    [ObservableProperty]
    private double _breakAutoKeepThreshold = 0.15;

    // Regex & Size Range Break Settings
    [ObservableProperty]
    private int _breakMaxPagesPerDocument = 200;

    [ObservableProperty]
    private int _breakMinPagesPerDocument = 1;

    [ObservableProperty]
    private string _breakBarcodePattern = string.Empty;

    [ObservableProperty]
    private string _breakProfileSourceText = LocalizationService.Instance["Bp.S007"];


    [ObservableProperty]
    private string _breakProgressText = string.Empty;

    /// <summary>
    /// Six preset options, each pairing an enum value with display text, help text joined from two
    /// localized keys, and an icon name. The list is built once per instance.
    /// </summary>
    public IReadOnlyList<BreakPresetOption> BreakPresetOptions { get; } = new List<BreakPresetOption>
    {
        new() { Value = BreakPreset.QrSeparator, DisplayText = LocalizationService.Instance["Bp.S043"], HelpText = LocalizationService.Instance["Bp.S022"] + LocalizationService.Instance["Bp.S070"], Icon = "QrCode24" },
        new() { Value = BreakPreset.TextCode, DisplayText = LocalizationService.Instance["Bp.S041"], HelpText = LocalizationService.Instance["Bp.S045"] + LocalizationService.Instance["Bp.S076"], Icon = "TextFont24" },
        new() { Value = BreakPreset.FixedPages, DisplayText = LocalizationService.Instance["Bp.S013"], HelpText = LocalizationService.Instance["Bp.S014"] + LocalizationService.Instance["Bp.S074"], Icon = "DocumentCopy24" },
        new() { Value = BreakPreset.BlankPage, DisplayText = LocalizationService.Instance["Bp.S042"], HelpText = LocalizationService.Instance["Bp.S099"] + LocalizationService.Instance["Bp.S104"], Icon = "DocumentPageBreak24" },
        new() { Value = BreakPreset.None, DisplayText = LocalizationService.Instance["Bp.S024"], HelpText = LocalizationService.Instance["Bp.S044"] + LocalizationService.Instance["Bp.S067"], Icon = "Document24" },
        new() { Value = BreakPreset.Custom, DisplayText = LocalizationService.Instance["Bp.S049"], HelpText = LocalizationService.Instance["Bp.S054"] + LocalizationService.Instance["Bp.S065"], Icon = "Settings24" }
    };

    /// <summary>
    /// These collections are created once and exposed without setters, so bindings rely on their
    /// own change events rather than on property replacement.
    /// </summary>
    public ObservableCollection<BreakPointMarker> BreakPointMarkers { get; } = new();

    public ObservableCollection<StructureDiffRow> StructureDiffRows { get; } = new();

    public ObservableCollection<SeparationProfileListItem> AvailableSeparationProfiles { get; } = new();

    /// <summary>
    /// The OCR result cache and the linked list alongside it are both keyed by page Guid.
    /// </summary>
    private readonly Dictionary<Guid, RenreLin.Ocr.Abstractions.OcrResult> _ocrResultsCache = new();
    private readonly LinkedList<Guid> _ocrCacheLruOrder = new();
    /// <summary>
    /// This semaphore admits up to four holders at once.
    /// </summary>
    private readonly SemaphoreSlim _processingSemaphore = new(4, 4);
    private readonly Dictionary<Guid, DocumentNode> _pageToDocNodeMap = new();
    /// <summary>
    /// Guid.Empty marks that no batch has been loaded yet.
    /// </summary>
    private Guid _lastLoadedBatchId = Guid.Empty;
    private readonly AutoScanCoordinator _autoScanCoordinator = new();
    /// <summary>
    /// Starts true, suppressing auto-scan auto-start from the first moment.
    /// </summary>
    private bool _suppressAutoScanAutoStart = true;

    /// <summary>
    /// Replacing any of these collections raises a property notification. Changing items inside a
    /// collection relies on the collection's own events instead.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Project> _projects = new();

    [ObservableProperty]
    private ObservableCollection<Batch> _batches = new();

    [ObservableProperty]
    private ObservableCollection<PageViewModel> _pages = new();

    [ObservableProperty]
    private ObservableCollection<DocumentNode> _documents = new();

    /// <summary>
    /// The summary starts with its localized default text until UpdateSelectedProcessingPagesState
    /// first replaces it.
    /// </summary>
    [ObservableProperty]
    private string _selectedProcessingSummaryText = LocalizationService.Instance["Scv.S189"];

    [ObservableProperty]
    private string _scannerDeviceErrorText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ScanProfile> _scanProfiles = new();

    /// <summary>
    /// SelectedScanSourceOption defaults to the first entry of this list.
    /// </summary>
    public ObservableCollection<string> ScanSourceOptions { get; } = new ObservableCollection<string>
        {
            LocalizationService.Instance["Scv.S004"],
            LocalizationService.Instance["Scv.S005"],
            LocalizationService.Instance["Scv.S071"]
        };

    /// <summary>
    /// SelectedPageLimitOption defaults to the first entry. The third entry is the one that makes
    /// IsCustomPageLimitVisible true.
    /// </summary>
    public ObservableCollection<string> PageLimitOptions { get; } = new ObservableCollection<string>
        {
            LocalizationService.Instance["Scv.S112"],
            LocalizationService.Instance["Scv.S028"],
            LocalizationService.Instance["Scv.S110"]
        };

    [ObservableProperty]
    private string _selectedScanSourceOption = LocalizationService.Instance["Scv.S004"];

    [ObservableProperty]
    private string _selectedPageLimitOption = LocalizationService.Instance["Scv.S112"];

    /// <summary>
    /// Each change to CustomMaxPages also raises IsCustomPageLimitVisible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomPageLimitVisible))]
    private int _customMaxPages = 5;

    /// <summary>
    /// All of the automatic image-cleanup toggles start enabled. CanConfigureCornerHoleRemoval and
    /// CanConfigureTearRemoval read IsAutoHolePunchRemovalEnabled.
    /// </summary>
    [ObservableProperty]
    private bool _isAutoRotateEnabled = true;

    [ObservableProperty]
    private bool _isAutoDespeckleEnabled = true;

    [ObservableProperty]
    private bool _isAutoHolePunchRemovalEnabled = true;

    [ObservableProperty]
    private bool _isAutoCornerHoleRemovalEnabled = true;

    [ObservableProperty]
    private bool _isAutoTearRemovalEnabled = true;

    [ObservableProperty]
    private bool _isAutoBlankPageRemovalEnabled = true;


    /// <summary>
    /// A plain List, so its three naming modes are fixed after construction.
    /// </summary>
    public List<NamingModeOption> PageNamingModes { get; } = new()
    {
        new NamingModeOption { Mode = PageNamingMode.Sequential, DisplayText = LocalizationService.Instance["Scv.S094"] },
        new NamingModeOption { Mode = PageNamingMode.Predefined, DisplayText = LocalizationService.Instance["Scv.S109"] },
        new NamingModeOption { Mode = PageNamingMode.Manual, DisplayText = LocalizationService.Instance["Scv.S115"] }
    };

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    private List<Page> _selectedPagesForExport = new();

    // Export properties
    [ObservableProperty]
    private ExportPackagingMode _selectedExportPackagingMode = ExportPackagingMode.PerDocument;

    /// <summary>
    /// The default key makes IsPresetStandardSelected true at start.
    /// </summary>
    [ObservableProperty]
    private string _selectedExportPresetKey = "StandardArchive";

    [ObservableProperty]
    private string _exportCustomPageRange = string.Empty;

    [ObservableProperty]
    private string _exportMergedFileName = string.Empty;

    /// <summary>
    /// The default is the localized Scv.S087 text, the second entry of ExportDocumentFormats.
    /// ExportFileExtensionLabel and IsMergeOptionAvailable test these display strings.
    /// </summary>
    [ObservableProperty]
    private string _selectedExportDocumentFormat = LocalizationService.Instance["Scv.S087"];

    /// <summary>
    /// The default "CSV" is one of the ExportMetadataFormats entries.
    /// </summary>
    [ObservableProperty]
    private string _selectedExportMetadataFormat = "CSV";

    /// <summary>
    /// The default of 300 is one of the ExportDpiOptions values.
    /// </summary>
    [ObservableProperty]
    private int _selectedExportDpi = 300;

    [ObservableProperty]
    private bool _autoOpenExportFolder = true;

    [ObservableProperty]
    private bool _publishToRepository = true;

    [ObservableProperty]
    private string _customExportDirectory = string.Empty;


    // Naming options
    public List<NamingRuleOption> NamingRuleOptions { get; } = new()
    {
        new NamingRuleOption { Rule = "KeepConfigured", DisplayText = LocalizationService.Instance["Scv.S044"] },
        new NamingRuleOption { Rule = "Sequential", DisplayText = LocalizationService.Instance["Scv.S095"] },
        new NamingRuleOption { Rule = "MetadataOcr", DisplayText = LocalizationService.Instance["Scv.S120"] }
    };

    // Document naming options
    public List<NamingRuleOption> DocumentNamingRuleOptions { get; } = new()
    {
        new NamingRuleOption { Rule = "CodeAndTitle", DisplayText = LocalizationService.Instance["ExportConfig.DocRuleCodeAndTitle"] },
        new NamingRuleOption { Rule = "CodeOnly", DisplayText = LocalizationService.Instance["ExportConfig.DocRuleCodeOnly"] },
        new NamingRuleOption { Rule = "TitleOnly", DisplayText = LocalizationService.Instance["ExportConfig.DocRuleTitleOnly"] },
        new NamingRuleOption { Rule = "BatchAndCode", DisplayText = LocalizationService.Instance["ExportConfig.DocRuleBatchAndCode"] }
    };

    [ObservableProperty]
    private string _pdfUserPassword = string.Empty;

    [ObservableProperty]
    private string _exportDocumentDisplayText = string.Empty;

    // Document format options


    public List<string> ExportDocumentFormats { get; } = new()
    {
        LocalizationService.Instance["Scv.S075"], LocalizationService.Instance["Scv.S087"],
        LocalizationService.Instance["Scv.S076"], LocalizationService.Instance["Scv.S043"],
        LocalizationService.Instance["Scv.S070"], LocalizationService.Instance["Scv.S133"],
        LocalizationService.Instance["Scv.S218"], LocalizationService.Instance["Scv.S219"]
    };

    // Metadata format options
    public List<string> ExportMetadataFormats { get; } = new() { "None", "CSV", "JSON", "Excel (.xlsx)" };

    // DPI options
    public List<int> ExportDpiOptions { get; } = new() { 150, 200, 300, 600 };

    [ObservableProperty]
    private string _selectedPageCustomName = string.Empty;

    [ObservableProperty]
    private string _selectedPageNotes = string.Empty;

    /// <summary>
    /// Each change to StatusText also re-notifies StatusToolTipText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusToolTipText))]
    private string _statusText = LocalizationService.Instance["Scv.S088"];

    [ObservableProperty]
    private string _ocrResultText = string.Empty;

    public ObservableCollection<RenreLin.Services.OcrReviewWord> OcrReviewWords { get; } = new();

    private bool _ocrFormattedDocumentDirty = true;

    /// <summary>
    /// At the default of 1.0, ZoomPercentText reads "100%".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomPercentText))]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private bool _isFitToView = true;


    /// <summary>
    /// Raises both column properties, so the selected page and its companion swap sides together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPageColumn))]
    [NotifyPropertyChangedFor(nameof(CompanionPageColumn))]
    private bool _isSelectedPageOnLeft = true;

    [ObservableProperty]
    private bool _didSpreadChange = true;

    /// <summary>
    /// A value of −1 means no spread has been recorded yet.
    /// </summary>
    private int _lastSelectedSpreadIndex = -1;
    /// <summary>
    /// The starting viewport is 1000 by 800 until UpdateViewportDimensions reports the real size.
    /// Because 1000 is below the 1150 auto threshold, auto mode starts with single pages, and
    /// PageViewWidth starts at 968.
    /// </summary>
    private double _lastViewportWidth = 1000;
    private double _lastViewportHeight = 800;
    
    /// <summary>
    /// Seeded from the current UTC ticks. PagePreviewSource appends this value to the image path.
    /// </summary>
    private long _previewVersionStamp = DateTime.UtcNow.Ticks;


    [ObservableProperty]
    private double _toolContrast = 1.0;

    [ObservableProperty]
    private int _toolDenoiseStrength = 3;

    [ObservableProperty]
    private double _toolSharpenStrength = 1.0;

    [ObservableProperty]
    private int _toolResizeWidth = 1653;

    [ObservableProperty]
    private int _toolResizeHeight = 2339;

    [ObservableProperty]
    private bool _toolResizeKeepAspectRatio = true;

    [ObservableProperty]
    private bool _toolRotateExpand = true;

    [ObservableProperty]
    private int _toolBrushSize = 30;

    [ObservableProperty]
    private string _toolEraseMode = "White";

    [ObservableProperty]
    private string _toolEraseShape = "Brush";

    [ObservableProperty]
    private string _toolCropAspectRatio = "Free";

    [ObservableProperty]
    private string _toolCropDimensionsText = string.Empty;

    [ObservableProperty]
    private string _toolCropFillColor = "White";

    [ObservableProperty]
    private string _expandTargetPaperSize = "A4";

    [ObservableProperty]
    private string _expandAlignment = "Center";

    [ObservableProperty]
    private string _expandFillColor = "White";
    [ObservableProperty]
    private string _expandUnit = "mm";
    [ObservableProperty]
    private double _expandMarginLeft = 10;
    [ObservableProperty]
    private double _expandMarginTop = 10;
    [ObservableProperty]
    private double _expandMarginRight = 10;
    [ObservableProperty]
    private double _expandMarginBottom = 10;
    [ObservableProperty]
    private bool _expandLinkAllSides = true;

    [ObservableProperty]
    private string _expandCurrentDimensionsInfo = string.Empty;

[ObservableProperty]
    private bool _splitDirectionIsVertical = true;

    [ObservableProperty]
    private double _splitRatio = 0.5;

    [ObservableProperty]
    private string _splitDimensionsText = LocalizationService.Instance["Scv.S104"];

    [ObservableProperty]
    private string _roiInfoText = LocalizationService.Instance["Scv.S022"];

    /// <summary>
    /// Protected zones live in a private list, and only a summary text is exposed for binding.
    /// </summary>
    private readonly List<ProtectedZone> _protectedZones = new();

    [ObservableProperty]
    private string _protectedZoneInfoText = LocalizationService.Instance["Scv.S020"];

    [ObservableProperty]
    private bool _isRulerVisible = true;

    [ObservableProperty]
    private bool _isMarginGuidesVisible = true;

    [ObservableProperty]
    private string _rulerUnit = "cm";

    /// <summary>
    /// Left and right margins feed the content-width properties, top and bottom the content-height
    /// property, and all four feed MarginSummaryText. The defaults are 3.0, 1.5, 2.0 and 2.0 cm.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentWidthCm))]
    [NotifyPropertyChangedFor(nameof(AvailableContentWidthText))]
    private double _marginLeftCm = 3.0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentWidthCm))]
    [NotifyPropertyChangedFor(nameof(AvailableContentWidthText))]
    private double _marginRightCm = 1.5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentHeightCm))]
    private double _marginTopCm = 2.0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentHeightCm))]
    private double _marginBottomCm = 2.0;

    [ObservableProperty]
    private string _selectedMarginPreset = "ND30_Standard";

    [ObservableProperty]
    private string _toolBinarizationMethod = "Otsu";

    [ObservableProperty]
    private int _toolBinarizationThreshold = 128;

    /// <summary>
    /// Auto-scan's default idle delay is 8 seconds, the same default as the watch-folder quiet
    /// period.
    /// </summary>
    [ObservableProperty]
    private int _autoScanIdleDelaySeconds = 8;

    [ObservableProperty]
    private string _autoScanStatusText = string.Empty;

    // Watch-Folder Intake
    private readonly RenreLin.Application.Services.ScanFolderInbox _scanFolderInbox = new();
    /// <summary>
    /// A single-slot gate, so only one folder ingest runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _folderIngestGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Starts true, so watch-folder auto-start is suppressed from construction on.
    /// </summary>
    private bool _suppressFolderWatchAutoStart = true;

    [ObservableProperty]
    private string _folderWatchPath = string.Empty;

    [ObservableProperty]
    private int _folderWatchGroupingIndex = 1;

    [ObservableProperty]
    private int _folderWatchAfterImportIndex = 1;

    [ObservableProperty]
    private int _folderWatchQuietSeconds = 8;

    [ObservableProperty]
    private bool _folderWatchIngestExisting = true;

    [ObservableProperty]
    private string _folderWatchStatusText = string.Empty;

    [ObservableProperty]
    private string _failedProcessingInfoText = string.Empty;

    /// <summary>
    /// A HashSet, so recording the same failed page id twice keeps one entry.
    /// </summary>
    private readonly HashSet<Guid> _failedProcessingPageIds = new();

    [ObservableProperty]
    private ObservableCollection<ProcessingProfile> _processingProfiles = new();


// Quality Control Workflow

    [ObservableProperty]
    private string _qcStatusDescription = LocalizationService.Instance["Scv.S102"];

    [ObservableProperty]
    private ObservableCollection<string> _qcWarningsList = new();

    [ObservableProperty]
    private ObservableCollection<PageViewModel> _qcFlaggedPages = new();

    // Undo / Redo stacks
    private readonly Dictionary<Guid, Stack<string>> _pageUndoStacks = new();
    private readonly Dictionary<Guid, Stack<string>> _pageRedoStacks = new();

    /// <summary>
    /// ShowScannerSetupHint is notified only when the collection reference is replaced. Adding or
    /// removing scanners in the same collection does not raise it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowScannerSetupHint))]
    private ObservableCollection<ScannerInfo> _availableScanners = new();

    [ObservableProperty]
    private string _scanProgressText = string.Empty;

    [ObservableProperty]
    private bool _isScanProgressIndeterminate = true;

    /// <summary>
    /// A token source exists from construction on, so cancellation never meets null.
    /// </summary>
    private CancellationTokenSource _emergencyCts = new();

    [ObservableProperty]
    private bool _importOverlayIsIndeterminate = true;

    [ObservableProperty]
    private string _importProgressText = string.Empty;

    [ObservableProperty]
    private string _ocrProgressText = string.Empty;

    [ObservableProperty]
    private string _selectedPageOcrStatusText = "—";

    [ObservableProperty]
    private string _selectedPageOcrDuration = "—";

    [ObservableProperty]
    private bool _quickCreateCloneFromPrevious = true;

    [ObservableProperty]
    private string _quickCreateProjectName = string.Empty;

    [ObservableProperty]
    private string _quickCreateBatchCode = string.Empty;

    [ObservableProperty]
    private string _quickCreateStoragePath = string.Empty;
    /// <summary>
    /// The default OCR confidence threshold is 80.
    /// </summary>
    private int _globalOcrConfidenceThreshold = 80;

    // Thread Safety & Canvas State
    private readonly SemaphoreSlim _fastTransformGate = new(1, 1);
    /// <summary>
    /// Layer collections are kept per page id.
    /// </summary>
    private readonly Dictionary<Guid, ObservableCollection<DocumentLayerViewModel>> _pageLayersMap = new();

    [ObservableProperty]
    private double _canvasDisplayWidth = 800.0;

    [ObservableProperty]
    private double _canvasDisplayHeight = 1150.0;


    /// <summary>
    /// Each change to the drawer width also re-notifies OcrDrawerGridLength.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OcrDrawerGridLength))]
    private double _ocrDrawerWidth = 480.0;

    [ObservableProperty]
    private string _extractionEngineBadgeText = string.Empty;

    [ObservableProperty]
    private string _extractionEngineBadgeTooltip = string.Empty;

    [ObservableProperty]
    private string _extractionEngineBadgeAppearance = "Secondary";

    [ObservableProperty]
    private ObservableCollection<MetadataTemplate> _metadataTemplates = new();

    [ObservableProperty]
    private ObservableCollection<DynamicMetadataField> _metadataFields = new();

    [ObservableProperty]
    private ObservableCollection<string> _validationErrors = new();

    [ObservableProperty]
    private ObservableCollection<MetadataVisualBadge> _metadataVisualBadges = new();
    private string _workspaceNamingTemplate = string.Empty;

    // Page Order Management
    public ObservableCollection<PageOrderPreviewItem> PageOrderPreviewItems { get; } = new();
    /// <summary>
    /// Page-order plans and warnings are held privately. Only PageOrderPreviewItems and the summary
    /// text are bound.
    /// </summary>
    private readonly List<PendingPageOrderPlan> _pendingPageOrderPlans = new();
    private readonly List<string> _pageOrderPreviewWarnings = new();
    /// <summary>
    /// Page-number candidates are cached by page id.
    /// </summary>
    private readonly Dictionary<Guid, RenreLin.Application.Services.PageNumberCandidate> _pageNumberStripCache = new();

    /// <summary>
    /// Default page-order detection settings: header and footer strips of 0.12 each, a minimum
    /// detected ratio of 0.34, and a minimum confidence of 0.50.
    /// </summary>
    [ObservableProperty]
    private double _pageOrderHeaderRatio = 0.12;

    [ObservableProperty]
    private double _pageOrderFooterRatio = 0.12;

    [ObservableProperty]
    private double _pageOrderMinDetectedRatio = 0.34;

    [ObservableProperty]
    private double _pageOrderMinConfidence = 0.50;

    [ObservableProperty]
    private bool _pageOrderRequireIsolated = true;

    [ObservableProperty]
    private string _pageOrderPreviewSummary = string.Empty;

    // Scan Statistics Tracker
    public ScanStatisticsLiveViewModel ScanStatistics { get; } = new ScanStatisticsLiveViewModel();
    /// <summary>
    /// One save of scan statistics at a time; the per-batch persist states sit in a
    /// ConcurrentDictionary that tolerates concurrent access.
    /// </summary>
    private readonly SemaphoreSlim _scanStatisticsSaveGate = new(1, 1);
    private readonly ConcurrentDictionary<Guid, ScanStatisticsPersistState> _scanStatisticsPersistStates = new();

    // Workspace-wide undo / redo
    private readonly Stack<UndoEntry> _globalUndoStack = new();
    private readonly Stack<UndoEntry> _globalRedoStack = new();

    /// <summary>
    /// Every service except scannerStatusService is required. That one defaults to null and is
    /// stored as given.
    /// </summary>
    public ScanWorkspaceViewModel(
        ProjectService projectService,
        BatchService batchService,
        OcrService ocrService,
        MetadataService metadataService,
        IPageRepository pageRepository,
        IDocumentRepository documentRepository,
        IStorageService storageService,
        ActiveSessionService activeSessionService,
        ScannerService scannerService,
        SearchService searchService,
        ScanProfileService scanProfileService,
        IAppSettingsService appSettingsService,
        IServiceScopeFactory scopeFactory,
        AppDbContext dbContext,
        PdfGenerator pdfGenerator,
        WordGenerator wordGenerator,
        TiffGenerator tiffGenerator,
        ExcelDocumentGenerator excelDocumentGenerator,
        LicenseManager licenseManager,
        INavigationService navigationService,
        ScannerStatusService? scannerStatusService = null)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        _batchService = batchService;
        _ocrService = ocrService;
        _metadataService = metadataService;
        _pageRepository = pageRepository;
        _documentRepository = documentRepository;
        _storageService = storageService;
        _activeSessionService = activeSessionService;
        _scannerService = scannerService;
        _searchService = searchService;
        _scanProfileService = scanProfileService;
        _appSettingsService = appSettingsService;
        _scopeFactory = scopeFactory;
        _dbContext = dbContext;
        _pdfGenerator = pdfGenerator;
        _wordGenerator = wordGenerator;
        _tiffGenerator = tiffGenerator;
        _excelDocumentGenerator = excelDocumentGenerator;
        _licenseManager = licenseManager;
        _scannerStatusService = scannerStatusService;

        // The coordinator and inbox are field-initialized, so they exist before these
        // subscriptions. They are owned by this instance and share its lifetime.
        _autoScanCoordinator.StateChanged += OnAutoScanStateChanged;
        _scanFolderInbox.StatusChanged += OnScanFolderStatusChanged;
        _scanFolderInbox.BatchIngested += OnScanFolderBatchIngested;

        // Selects KeepConfigured, the first naming rule option.
        SelectedPageNamingRuleOption = NamingRuleOptions[0];
        // Called without await, so anything it loads asynchronously may arrive after the
        // constructor returns.
        LoadProcessingProfilesAsync();
        // Runs last. Both handler fields are still null at this point, so the localization
        // handlers are created and subscribed here.
        AttachToSingletonEvents();
    }
}
