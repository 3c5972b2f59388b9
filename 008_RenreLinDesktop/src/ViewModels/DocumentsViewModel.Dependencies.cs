/*
 * Holds the state of the documents screen view model: localized filter prompts, the injected data
 * and processing services, and the observable fields behind filtering, selection, KPI counters,
 * preview and OCR editing. The CommunityToolkit source generator turns each field marked
 * ObservableProperty into a public property that raises PropertyChanged when its value changes.
 * NotifyPropertyChangedFor attributes extend that notification to dependent read-only properties,
 * so bindings on them refresh as well. Service references are readonly and are fixed once the
 * object is built; three of them are declared nullable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Windows.Media.Imaging;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Application.Services;
using RenreLin.Services;
using RenreLin.Pdf;
using RenreLin.Signing.Service;
using RenreLin.License;
using Wpf.Ui;

namespace RenreLin.ViewModels;

/// <summary>
/// Vai trò của ViewModel: Quản lý View Model cho màn hình Tài liệu (Documents), thực hiện truy vấn cơ sở dữ liệu,
/// xử lý phân trang (Paging), ghi nhật ký kiểm toán (Audit Logs), quản lý thông tin Metadata và xem bản xem trước tài liệu.
/// </summary>
public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Evaluated on every read, so a language switch shows up the next time the prompt is bound.
    /// When the localization service is not in English the text comes from the localized resource
    /// key; otherwise the English literal is returned.
    /// </summary>
    private static string AllProjectsPrompt => !RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? RenreLin.Application.Services.LocalizationService.Instance["Dv.S019"] : "Project: All";
    /// <summary>
    /// Follows the same pattern as the project prompt, as do the format and document type prompts
    /// below, each with its own resource key.
    /// </summary>
    private static string AllBatchesPrompt => !RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? RenreLin.Application.Services.LocalizationService.Instance["Dv.S034"] : "Batch: All";
    private static string AllFormatsPrompt => !RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? RenreLin.Application.Services.LocalizationService.Instance["Dv.S110"] : "Format: All";
    private static string AllDocTypesPrompt => !RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? RenreLin.Application.Services.LocalizationService.Instance["Dv.S033"] : "Type: All";

    private readonly AppDbContext _context;
    private readonly ExportService _exportService;
    private readonly OcrService _ocrService;
    private readonly IPageRepository _pageRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentMetadataValueRepository _metadataValueRepository;
    private readonly SearchService _searchService;
    private readonly ActiveSessionService _activeSessionService;
    private readonly RepositoryService _repositoryService;
    /// <summary>
    /// The settings, signing and navigation services are declared nullable, so any member that uses
    /// them has to handle null.
    /// </summary>
    private readonly IAppSettingsService? _settingsService;
    private readonly SigningService? _signingService;
    private readonly LicenseManager _licenseManager;
    private readonly INavigationService? _navigationService;
    private readonly OcrQueueService _ocrQueueService;
    private readonly WordGenerator _wordGenerator;

    /// <summary>
    /// Vai trò: Trạng thái đang chuyển đổi PDF sang Word.
    /// </summary>
    [ObservableProperty]
    private bool _isConvertingToWord;

    /// <summary>
    /// A change of selected document raises PropertyChanged for each listed dependent property:
    /// publish state, QC and publish permissions, inspector visibility, column visibility, filter
    /// layout and bulk-action labels. A new property that reads SelectedDocument needs its own
    /// attribute here, or its binding will not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotPublished))]
    [NotifyPropertyChangedFor(nameof(IsPublished))]
    [NotifyPropertyChangedFor(nameof(HasTargetDocuments))]
    [NotifyPropertyChangedFor(nameof(CanApproveQc))]
    [NotifyPropertyChangedFor(nameof(CanPublish))]
    [NotifyPropertyChangedFor(nameof(IsInspectorOpen))]
    [NotifyPropertyChangedFor(nameof(EffectiveTableWidth))]
    [NotifyPropertyChangedFor(nameof(ColIndexVisible))]
    [NotifyPropertyChangedFor(nameof(ColProjectVisible))]
    [NotifyPropertyChangedFor(nameof(ColPageVisible))]
    [NotifyPropertyChangedFor(nameof(ColOcrVisible))]
    [NotifyPropertyChangedFor(nameof(ColQcVisible))]
    [NotifyPropertyChangedFor(nameof(QuickFilterButtonsVisibility))]
    [NotifyPropertyChangedFor(nameof(QuickFilterComboVisibility))]
    [NotifyPropertyChangedFor(nameof(DatePickersVisibility))]
    [NotifyPropertyChangedFor(nameof(BulkLabelOcr))]
    [NotifyPropertyChangedFor(nameof(BulkLabelPublish))]
    [NotifyPropertyChangedFor(nameof(BulkLabelQc))]
    [NotifyPropertyChangedFor(nameof(BulkLabelExport))]
    [NotifyPropertyChangedFor(nameof(BulkLabelDelete))]
    [NotifyPropertyChangedFor(nameof(IsFilterCompact))]
    [NotifyPropertyChangedFor(nameof(ScopeExtraFiltersVisibility))]
    [NotifyPropertyChangedFor(nameof(CompactFilterRow2Visibility))]
    [NotifyPropertyChangedFor(nameof(BulkLabelReset))]
    private DocumentViewModelItem? _selectedDocument;

    /// <summary>
    /// The filter fields start as null, and their nullable enum and date types let a filter stay
    /// unset instead of defaulting to the first value.
    /// </summary>
    [ObservableProperty] private Project? _selectedProjectFilter;
    [ObservableProperty] private Batch? _selectedBatchFilter;
    [ObservableProperty] private OcrStatus? _selectedOcrStatusFilter;
    [ObservableProperty] private QcStatus? _selectedQcStatusFilter;
    [ObservableProperty] private RepositoryStatus? _selectedRepoStatusFilter;
    [ObservableProperty] private DateTime? _dateFromFilter;
    [ObservableProperty] private DateTime? _dateToFilter;
    [ObservableProperty] private bool _isAdvancedFiltersOpen;

    /// <summary>
    /// The KPI counters start at zero until they are assigned.
    /// </summary>
    [ObservableProperty] private int _kpiTotalDocuments;
    [ObservableProperty] private int _kpiTotalPages;
    [ObservableProperty] private int _kpiPublishedCount;
    [ObservableProperty] private int _kpiUnpublishedCount;
    [ObservableProperty] private int _kpiOcrCompletedCount;
    [ObservableProperty] private int _kpiQcApprovedCount;
    [ObservableProperty] private int _kpiMultiVersionCount;
    [ObservableProperty] private int _kpiMetadataIndexedCount;

    /// <summary>
    /// Each change of the selection count refreshes the selection summary and the has-selection,
    /// target, QC approval and publish properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDocuments))]
    [NotifyPropertyChangedFor(nameof(HasTargetDocuments))]
    [NotifyPropertyChangedFor(nameof(CanApproveQc))]
    [NotifyPropertyChangedFor(nameof(CanPublish))]
    [NotifyPropertyChangedFor(nameof(SelectedCountSummary))]
    private int _selectedCount;
    /// <summary>
    /// This is a plain field with no generated property, so setting it notifies no binding.
    /// </summary>
    private bool _isUpdatingSelection;
    [ObservableProperty] private bool _isAllSelected;
    [ObservableProperty] private int _totalFilteredCount;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isExporting;
    /// <summary>
    /// This is also a plain field with no change notification, unlike its observable neighbours.
    /// </summary>
    private bool _isUpdatingQuickFilter;
    [ObservableProperty] private DocumentVersion? _selectedVersion;
    [ObservableProperty] private bool _hasVersions;
    [ObservableProperty] private bool _hasAuditLogs;

    [ObservableProperty] private string? _selectedPdfPath;
    [ObservableProperty] private RepositoryStatus _documentRepoStatus;
    [ObservableProperty] private Page? _selectedPage;
    [ObservableProperty] private BitmapImage? _selectedPageImageSource;
    [ObservableProperty] private int _previewRotation;

    [ObservableProperty] private bool _isOcrRunning;
    [ObservableProperty] private bool _isOcrQueueRunning;
    [ObservableProperty] private double _ocrQueueProgressPercent;
    /// <summary>
    /// Toggling editing mode also notifies IsOcrReadOnly, so any binding to the read-only state
    /// follows this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOcrReadOnly))]
    private bool _isOcrEditingMode;
    /// <summary>
    /// This value is null when no confidence is set, and each change also refreshes
    /// SelectedPageConfidenceLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPageConfidenceLabel))]
    private double? _selectedPageOcrConfidence;
}
