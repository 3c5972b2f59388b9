/*
 * Holds the state behind the documents screen: filter values, the paged document list, inspector
 * data for the selected document, OCR preview settings and layout flags derived from the window
 * width. The constructor stores the injected services, selects the 'All' batch entry as the
 * initial batch filter, and subscribes to OCR queue and language change events. Many getters are
 * computed rather than stored; filter option lists and labels are rebuilt in the current language
 * on every read. Action availability reaches the view through RefreshActionState, and actions
 * apply to the checked rows, or to the inspected document when no row is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Win32;
using Wpf.Ui;
using RenreLin.Application.Services;
using RenreLin.Pdf;
using RenreLin.Persistence;
using RenreLin.Services;
using RenreLin.Signing.Service;
using DomainDocument = RenreLin.Domain.Entities.Document;
using DomainPage = RenreLin.Domain.Entities.Page;
using DomainBatch = RenreLin.Domain.Entities.Batch;
using DomainProject = RenreLin.Domain.Entities.Project;
using RenreLin.Domain.Entities;
using RenreLin.ViewModels;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<DocumentViewModelItem> _documents = new();

    [ObservableProperty]
    private ObservableCollection<Project> _projects = new();

    /// <summary>
    /// The first entry is an 'All' sentinel with Guid.Empty as its id. The query builder treats
    /// that id as no batch filter, and the constructor selects this entry at start.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Batch> _batches = new() { new Batch { Id = Guid.Empty, Code = LocalizationService.Instance.IsEnglish ? "Batch: All" : LocalizationService.Instance["Dv.S034"] } };

    /// <summary>
    /// The list starts with only the 'all' label, which the query builder recognises and ignores;
    /// the label's language is fixed when the instance is created.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _docTypeFilterItems = new()
    {
        RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? "Type: All" : RenreLin.Application.Services.LocalizationService.Instance["Dv.S033"]
    };

    /// <summary>
    /// The initial value equals the first filter item, so the type filter starts switched off.
    /// </summary>
    [ObservableProperty]
    private string _selectedDocTypeFilter = RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? "Type: All" : RenreLin.Application.Services.LocalizationService.Instance["Dv.S033"];

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Most recent first, unique regardless of case, and never more than ten entries;
    /// AddToSearchHistory maintains it.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> SearchHistory { get; } = new();

    [ObservableProperty]
    private string _searchTagText = string.Empty;

    [ObservableProperty]
    private string _selectedFormatFilter = RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? "Format: All" : RenreLin.Application.Services.LocalizationService.Instance["Dv.S110"];

    /// <summary>
    /// The keys must match the strings checked in the query builder; 'All' applies no quick filter.
    /// </summary>
    [ObservableProperty]
    private string _currentQuickFilter = "All";

    [ObservableProperty]
    private int _selectedPageSize = 100;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private string _paginationSummary = string.Empty;

    [ObservableProperty]
    private string _statusText = LocalizationService.Instance["Dv.S049"];

    [ObservableProperty]
    private ObservableCollection<DomainPage> _selectedDocumentPages = new();

    [ObservableProperty]
    private ObservableCollection<DocumentMetadataValue> _selectedDocumentMetadata = new();

    [ObservableProperty]
    private ObservableCollection<DocumentVersion> _documentVersions = new();

    [ObservableProperty]
    private ObservableCollection<DocumentVersionFile> _selectedVersionFiles = new();

    [ObservableProperty]
    private ObservableCollection<ActivityLog> _documentAuditLogs = new();

    [ObservableProperty]
    private string _newVersionComment = LocalizationService.Instance["Dv.S015"];

    [ObservableProperty]
    private string _documentTags = string.Empty;

    [ObservableProperty]
    private string _documentNotes = string.Empty;

    /// <summary>
    /// The inspector is open exactly when a document is selected, so closing it only needs to clear
    /// SelectedDocument.
    /// </summary>
    public bool IsInspectorOpen => SelectedDocument != null;

    [RelayCommand]
    private void CloseInspector()
    {
        SelectedDocument = null;
    }

    /// <summary>
    /// ReadyForUpload counts as not published, and Uploaded or VerifiedRemoteExists as published;
    /// any other status makes both flags false.
    /// </summary>
    public bool IsNotPublished => SelectedDocument != null && SelectedDocument.RepositoryStatus == RepositoryStatus.ReadyForUpload;
    public bool IsPublished => SelectedDocument != null && (SelectedDocument.RepositoryStatus == RepositoryStatus.Uploaded || SelectedDocument.RepositoryStatus == RepositoryStatus.VerifiedRemoteExists);

    [ObservableProperty]
    private string _selectedPageOcrText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewZoomPercentText))]
    private double _previewZoomLevel = 1.0;

    [ObservableProperty]
    private string _ocrQueueProgressText = string.Empty;

    [ObservableProperty]
    private string _ocrQueueDetailText = string.Empty;

    private string _originalOcrText = string.Empty;

    /// <summary>
    /// Every width-dependent computed property is listed here, so a width change refreshes all of
    /// them. A new width-based property must be added to this list, or the view will not update it.
    /// The 1366 default holds until the view reports a real width.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsXsLayout), nameof(IsSmLayout), nameof(IsSmOrLarger), nameof(IsMdOrLarger),
                             nameof(KpiGridColumns), nameof(EffectiveTableWidth),
                             nameof(QuickFilterButtonsVisibility), nameof(QuickFilterComboVisibility), nameof(DatePickersVisibility),
                             nameof(BulkLabelOcr), nameof(BulkLabelPublish), nameof(BulkLabelQc), nameof(BulkLabelExport), nameof(BulkLabelDelete),
                             nameof(ColPageVisible), nameof(ColOcrVisible), nameof(ColQcVisible), nameof(ColIndexVisible), nameof(ColProjectVisible),
                             nameof(IsFilterCompact), nameof(ScopeExtraFiltersVisibility), nameof(CompactFilterRow2Visibility), nameof(BulkLabelReset))]
    private double _actualWindowWidth = 1366;

    public DocumentsViewModel(
        AppDbContext context,
        ExportService exportService,
        OcrService ocrService,
        IPageRepository pageRepository,
        IDocumentRepository documentRepository,
        IDocumentMetadataValueRepository metadataValueRepository,
        RenreLin.Application.Services.SearchService searchService,
        ActiveSessionService activeSessionService,
        RepositoryService repositoryService,
        IAppSettingsService settingsService,
        SigningService signingService,
        RenreLin.License.LicenseManager licenseManager,
        Wpf.Ui.INavigationService navigationService,
        RenreLin.Application.Services.OcrQueueService ocrQueueService,
        RenreLin.Pdf.WordGenerator? wordGenerator = null)
    {
        _context = context;
        _exportService = exportService;
        _ocrService = ocrService;
        _pageRepository = pageRepository;
        _documentRepository = documentRepository;
        _metadataValueRepository = metadataValueRepository;
        _searchService = searchService;
        _activeSessionService = activeSessionService;
        _repositoryService = repositoryService;
        _settingsService = settingsService;
        _signingService = signingService;
        _licenseManager = licenseManager;
        _navigationService = navigationService;
        _ocrQueueService = ocrQueueService;
        _wordGenerator = wordGenerator;

        // This assigns the backing field directly, so no change notification or change handler
        // runs during construction.
        _selectedBatchFilter = _batches[0];

        // Attaches this instance's handlers to OCR queue progress, completion and cancellation,
        // and to the shared language change event.
        _ocrQueueService.ProgressChanged += OnOcrQueueProgressChanged;
        _ocrQueueService.JobCompleted += OnOcrQueueJobCompleted;
        _ocrQueueService.JobCancelled += OnOcrQueueJobCancelled;

        RenreLin.Application.Services.LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Recomputed from GetTargetDocuments on every read. It is true when at least one target is not
    /// yet approved: one approved target plus one rejected target gives true.
    /// </summary>
    public bool CanApproveQc
    {
        get
        {
            var targets = GetTargetDocuments();
            return targets.Count > 0 && targets.Any(d => d.Document.QcStatus != QcStatus.Approved);
        }
    }

    public bool CanPublish => false;

    /// <summary>
    /// This getter and CanApproveQc raise no notification on their own; RefreshActionState
    /// announces them.
    /// </summary>
    public bool HasTargetDocuments => GetTargetDocuments().Count > 0;

    public List<DocumentViewModelItem> GetTargetDocuments()
    {
        // Return all checked documents. Only fall back to current SelectedDocument if total check count is zero.
        var checkedDocs = Documents?.Where(d => d.IsSelected).ToList() ?? new List<DocumentViewModelItem>();

        // When nothing is checked, actions apply to the document shown in the inspector.
        if (checkedDocs.Count == 0 && SelectedDocument != null)
        {
            checkedDocs.Add(SelectedDocument);
        }

        return checkedDocs;
    }

    /// <summary>
    /// Raises change notifications for the computed action flags so bound controls read them again.
    /// Call it after the checked rows or the selected document change.
    /// </summary>
    public void RefreshActionState()
    {
        OnPropertyChanged(nameof(HasSelectedDocuments));
        OnPropertyChanged(nameof(HasTargetDocuments));
        OnPropertyChanged(nameof(CanApproveQc));
        OnPropertyChanged(nameof(CanPublish));
    }

    /// <summary>
    /// A duplicate that differs only in case is removed first, so a repeated query moves to the top
    /// with its new casing before the list is trimmed to ten. Searching 'abc' while 'ABC' sits
    /// third puts 'abc' first and removes 'ABC'.
    /// </summary>
    private void AddToSearchHistory(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return;
        var existing = SearchHistory.FirstOrDefault(h => h.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (existing != null) SearchHistory.Remove(existing);
        SearchHistory.Insert(0, query);
        while (SearchHistory.Count > 10) SearchHistory.RemoveAt(SearchHistory.Count - 1);
    }

    public bool HasDateFilter => DateFromFilter.HasValue || DateToFilter.HasValue;

    [RelayCommand]
    private void ToggleAdvancedFilters()
    {
        IsAdvancedFiltersOpen = !IsAdvancedFiltersOpen;
    }

    // ── Computed Properties for XAML bindings ──────────────────────────────
    public List<QuickFilterItem> QuickFilterOptions => LocalizationService.Instance.IsEnglish ?
        new()
        {
            new() { Key = "All", Label = "All Published" },
            new() { Key = "MultiVersion", Label = "Versioned (V2+)" },
            new() { Key = "HasMetadata", Label = "Indexed Metadata" },
            new() { Key = "Signed", Label = "Digitally Signed" }
        } :
        new()
        {
            new() { Key = "All", Label = LocalizationService.Instance["Dv.S063"] },
            new() { Key = "MultiVersion", Label = LocalizationService.Instance["Dv.S047"] },
            new() { Key = "HasMetadata", Label = LocalizationService.Instance["Dv.S100"] },
            new() { Key = "Signed", Label = LocalizationService.Instance["Dv.S098"] }
        };

    /// <summary>
    /// The text is built on every read from the _selectedCount backing field.
    /// </summary>
    public string SelectedCountSummary => LocalizationService.Instance.IsEnglish ? $"Selected {_selectedCount} document(s)" : LocalizationService.Instance.Format("DvI.T001", _selectedCount);
    public bool HasSelectedDocuments => SelectedCount > 0;

    public List<int> PageSizeOptions => new() { 50, 100, 200, 500, 0 };

    /// <summary>
    /// The page range is 1..TotalPages; with TotalPages at 1, both flags are false.
    /// </summary>
    public bool CanGoPrevPage => CurrentPage > 1;
    public bool CanGoNextPage => CurrentPage < TotalPages;

    /// <summary>
    /// The zoom factor is rounded to a whole percent, so 1.25 shows as 125%.
    /// </summary>
    public string PreviewZoomPercentText => $"{(int)Math.Round(PreviewZoomLevel * 100)}%";

    public bool IsOcrReadOnly => !IsOcrEditingMode;

    /// <summary>
    /// Confidence bands are 80 or more for good, 50 up to 80 for needs review, and below 50 for
    /// low. A value of 65.0 shows '65.0% ⚠ Needs Review' in English, and no value shows the
    /// not-OCR'd label.
    /// </summary>
    public string SelectedPageConfidenceLabel =>
        SelectedPageOcrConfidence.HasValue
            ? (SelectedPageOcrConfidence.Value >= 80 ?
               (LocalizationService.Instance.IsEnglish ? $"{SelectedPageOcrConfidence.Value:F1}% ✓ Good" : LocalizationService.Instance.Format("DvI.T002", SelectedPageOcrConfidence.Value)) :
               SelectedPageOcrConfidence.Value >= 50 ?
               (LocalizationService.Instance.IsEnglish ? $"{SelectedPageOcrConfidence.Value:F1}% ⚠ Needs Review" : LocalizationService.Instance.Format("DvI.T003", SelectedPageOcrConfidence.Value)) :
               (LocalizationService.Instance.IsEnglish ? $"{SelectedPageOcrConfidence.Value:F1}% ✗ Low" : LocalizationService.Instance.Format("DvI.T004", SelectedPageOcrConfidence.Value)))
            : (LocalizationService.Instance.IsEnglish ? "Not OCR'd" : LocalizationService.Instance["Dv.S005"]);

    /// <summary>
    /// Handlers receive the dialog view model and return the execution parameters asynchronously.
    /// </summary>
    public event System.Func<SignDocumentDialogViewModel, Task<SignDocumentExecutionParams>>? RequestShowSignDialog;
    public event System.Action<int, int, double>? BatchOcrCompleted;

    /// <summary>
    /// A null key means no filter, matching an empty SelectedOcrStatusFilter in the query builder.
    /// A new list in the current language is built on every read.
    /// </summary>
    public List<KeyValuePair<OcrStatus?, string>> OcrStatusFilterItems =>
        LocalizationService.Instance.IsEnglish ?
        new()
        {
            new(null, "All OCR"),
            new(OcrStatus.NotStarted, "Not OCR'd"),
            new(OcrStatus.Pending, "Pending"),
            new(OcrStatus.Processing, "Processing"),
            new(OcrStatus.Completed, "Completed"),
            new(OcrStatus.Failed, "OCR Failed")
        } :
        new()
        {
            new(null, LocalizationService.Instance["Dv.S062"]),
            new(OcrStatus.NotStarted, LocalizationService.Instance["Dv.S005"]),
            new(OcrStatus.Pending, LocalizationService.Instance["Dv.S087"]),
            new(OcrStatus.Processing, LocalizationService.Instance["Dv.S095"]),
            new(OcrStatus.Completed, LocalizationService.Instance["Dv.S021"]),
            new(OcrStatus.Failed, LocalizationService.Instance["Dv.S039"])
        };

    /// <summary>
    /// As with the OCR list, the null entry leaves the QC status filter off.
    /// </summary>
    public List<KeyValuePair<QcStatus?, string>> QcStatusFilterItems =>
        LocalizationService.Instance.IsEnglish ?
        new()
        {
            new(null, "QC: All"),
            new(QcStatus.Pending, "Pending"),
            new(QcStatus.NeedsReview, "Needs Review"),
            new(QcStatus.Approved, "Approved"),
            new(QcStatus.Rejected, "Rejected")
        } :
        new()
        {
            new(null, LocalizationService.Instance["Dv.S048"]),
            new(QcStatus.Pending, LocalizationService.Instance["Dv.S012"]),
            new(QcStatus.NeedsReview, LocalizationService.Instance["Dv.S014"]),
            new(QcStatus.Approved, LocalizationService.Instance["Dv.S097"]),
            new(QcStatus.Rejected, LocalizationService.Instance["Dv.S069"])
        };

    public List<KeyValuePair<RepositoryStatus?, string>> RepoStatusFilterItems =>
        LocalizationService.Instance.IsEnglish ?
        new()
        {
            new(null, "Repo: All Published"),
            new(RepositoryStatus.Uploaded, "Published"),
            new(RepositoryStatus.VerifiedRemoteExists, "Deep Archive")
        } :
        new()
        {
            new(null, LocalizationService.Instance["Dv.S023"]),
            new(RepositoryStatus.Uploaded, LocalizationService.Instance["Dv.S101"]),
            new(RepositoryStatus.VerifiedRemoteExists, LocalizationService.Instance["Dv.S035"])
        };

    /// <summary>
    /// The first item is the 'all' label, which the query builder ignores. After prefix stripping,
    /// the other entries are compared with file types exactly as written.
    /// </summary>
    public List<string> FormatFilterItems => LocalizationService.Instance.IsEnglish ?
        new() { "Format: All", "PDF", "Word", "Excel", "TIFF", "Metadata" } :
        new() { LocalizationService.Instance["Dv.S110"], "PDF", "Word", "Excel", "TIFF", "Metadata" };

    /// <summary>
    /// The breakpoints are: below 900 extra small, 900 to 1199 small, and 1200 or more medium or
    /// larger. A width of 1000 makes IsSmLayout and IsSmOrLarger true.
    /// </summary>
    public bool IsXsLayout => ActualWindowWidth < 900;
    public bool IsSmLayout => ActualWindowWidth >= 900 && ActualWindowWidth < 1200;
    public bool IsSmOrLarger => ActualWindowWidth >= 900;
    public bool IsMdOrLarger => ActualWindowWidth >= 1200;

    /// <summary>
    /// Two KPI columns are used only at extra-small width; all larger widths use four.
    /// </summary>
    public int KpiGridColumns => IsXsLayout ? 2 : 4;

    /// <summary>
    /// With the inspector open, the table gets 44% of the width, about 601 at the default 1366.
    /// With it closed, the table gets the width minus 80 (1286 at 1366), and never less than zero.
    /// </summary>
    public double EffectiveTableWidth => IsInspectorOpen
        ? ActualWindowWidth * 0.44
        : Math.Max(0, ActualWindowWidth - 80);

    /// <summary>
    /// Filters switch to compact mode whenever the inspector is open or the window is narrower than
    /// 1300.
    /// </summary>
    public bool IsFilterCompact => IsInspectorOpen || ActualWindowWidth < 1300;

    public Visibility QuickFilterButtonsVisibility => IsFilterCompact ? Visibility.Collapsed : Visibility.Visible;
    public Visibility QuickFilterComboVisibility => IsFilterCompact ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Date pickers need both a non-compact layout and a width of at least 1360, so from 1300 to
    /// 1359 they stay hidden while the other filters are shown in full.
    /// </summary>
    public Visibility DatePickersVisibility => (!IsFilterCompact && ActualWindowWidth >= 1360) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ScopeExtraFiltersVisibility => IsFilterCompact ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CompactFilterRow2Visibility => IsFilterCompact ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The reset button has no label in compact mode.
    /// </summary>
    public string BulkLabelReset => IsFilterCompact ? string.Empty : (LocalizationService.Instance.IsEnglish ? "Reset" : LocalizationService.Instance["Dv.S108"]);
}
