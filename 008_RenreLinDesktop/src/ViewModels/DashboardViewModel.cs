/*
 * Backs a dashboard page with observable counters, percentages, chart widths and item collections,
 * plus summary strings built from those values in the current language. LoadDataAsync is the entry
 * point. Behind a busy flag it loads the project filter options once, then the dashboard figures,
 * recent activities, scanner status and the job list, one after another. The constructor
 * subscribes to job status changes and to the shared localization service's language switch. A
 * language switch re-raises notifications for the computed strings and reloads the filter options
 * and scanner status.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Persistence;
using RenreLin.Services;
using RenreLin.Worker;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

/// <summary>
/// Dashboard page with loading and data display states.
/// </summary>
public partial class DashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The load methods query this context directly, which is why the steps in LoadDataAsync are
    /// awaited one at a time.
    /// </summary>
    private readonly AppDbContext _context;
    private readonly ProjectService _projectService;
    private readonly ScannerService _scannerService;
    private readonly DashboardStatisticsService _pageStatistics;
    /// <summary>
    /// The constructor parameter for this service is optional, so this field can hold null even
    /// though its type is non-nullable.
    /// </summary>
    private readonly ScannerStatusService _scannerStatusService;
    private readonly JobManager _jobManager;
    private readonly INavigationService _navigationService;
    private readonly ActiveSessionService _activeSessionService;

    // ── Scanner status ──────────────────────────────
    [ObservableProperty]
    private bool _isScannerConnected;

    // ── Loading state ──────────────────────────────
    [ObservableProperty]
    private bool _isLoading;



    // ── Project Filter ─────────────────────────────
    [ObservableProperty]
    private ObservableCollection<ProjectFilterOption> _projectFilterList = new();

    /// <summary>
    /// Stays null until LoadProjectFilterListAsync assigns it. An option whose Id is Guid.Empty
    /// stands for the whole system rather than one project.
    /// </summary>
    [ObservableProperty]
    private ProjectFilterOption _selectedProjectFilter = null!;

    // ── KPI ────────────────────────────────────────
    [ObservableProperty]
    private int _totalProjects;

    [ObservableProperty]
    private int _activeProjects;

    [ObservableProperty]
    private int _totalBatches;

    [ObservableProperty]
    private int _inProgressBatches;

    [ObservableProperty]
    private int _totalDocuments;

    [ObservableProperty]
    private int _totalPages;

    /// <summary>
    /// StorageKpiSubtext shows this with the "0.#" format, so 12.34 displays as "12.3" and 12.0 as
    /// "12".
    /// </summary>
    [ObservableProperty]
    private double _avgPagesPerDoc;

    /// <summary>
    /// This placeholder is what the page shows before the first load replaces it.
    /// </summary>
    [ObservableProperty]
    private string _totalStorageFormatted = "0 MB";

    [ObservableProperty]
    private int _signedDocumentsCount;



    // Pipeline counters
    [ObservableProperty]
    private int _pipelineScanningCount;
    [ObservableProperty]
    private int _newBatchesCount;
    [ObservableProperty]
    private int _scanningBatchesCount;
    [ObservableProperty]
    private int _pipelineProcessingCount;
    [ObservableProperty]
    private int _pipelineOcrCount;
    [ObservableProperty]
    private int _totalOcrPagesCount;
    [ObservableProperty]
    private int _pipelineQcCount;
    [ObservableProperty]
    private int _totalQcEvaluatedCount;
    [ObservableProperty]
    private int _pipelineArchivedCount;

    // Export progress
    [ObservableProperty]
    private int _unexportedBatchesCount;
    [ObservableProperty]
    private int _exportedBatchesCount;
    [ObservableProperty]
    private double _unexportedBatchesPercent;
    [ObservableProperty]
    private int _unexportedProjectsCount;

    // Archive / Document status
    [ObservableProperty]
    private int _archivedDocumentsCount;
    [ObservableProperty]
    private int _unarchivedDocumentsCount;
    [ObservableProperty]
    private double _archivedDocumentsPercent;

    // QC outcome
    [ObservableProperty]
    private int _qcApproved;
    [ObservableProperty]
    private int _qcNeedsReview;
    [ObservableProperty]
    private int _qcRejected;
    [ObservableProperty]
    private int _qcPending;
    [ObservableProperty]
    private int _qcTotal;
    [ObservableProperty]
    private double _qcApprovedPercent;
    [ObservableProperty]
    private double _qcNeedsReviewPercent;
    [ObservableProperty]
    private double _qcRejectedPercent;

    // Dynamic Donut Chart Proportion Widths (GridLength *)
    [ObservableProperty]
    private GridLength _qcApprovedGridLength = new(1, GridUnitType.Star);
    /// <summary>
    /// Star GridLengths act as relative weights among sibling columns. With the defaults 1, 1 and
    /// 0, approved and needs-review each take half the width and rejected takes none until data
    /// sets new weights.
    /// </summary>
    [ObservableProperty]
    private GridLength _qcNeedsReviewGridLength = new(1, GridUnitType.Star);
    [ObservableProperty]
    private GridLength _qcRejectedGridLength = new(0, GridUnitType.Star);

    // OCR progress
    [ObservableProperty]
    private int _ocrCompleted;
    [ObservableProperty]
    private int _ocrPending;
    [ObservableProperty]
    private int _ocrNone;
    [ObservableProperty]
    private int _ocrFailed;
    [ObservableProperty]
    private double _ocrCompletedPercent;
    [ObservableProperty]
    private double _ocrPendingPercent;
    [ObservableProperty]
    private int _ocrOtherCount;
    [ObservableProperty]
    private double _ocrOtherPercent;

    // Dynamic OCR Donut Chart Proportion Widths
    [ObservableProperty]
    private GridLength _ocrCompletedGridLength = new(1, GridUnitType.Star);
    /// <summary>
    /// With the defaults 1, 0 and 0, the completed segment fills the whole OCR bar before data
    /// arrives.
    /// </summary>
    [ObservableProperty]
    private GridLength _ocrPendingGridLength = new(0, GridUnitType.Star);
    [ObservableProperty]
    private GridLength _ocrOtherGridLength = new(0, GridUnitType.Star);

    // Weekly mini-stat
    [ObservableProperty]
    private int _todayPagesCount;
    [ObservableProperty]
    private int _todayDocumentsCount;
    [ObservableProperty]
    private int _sevenDayPagesCount;
    [ObservableProperty]
    private double _sevenDayAvgPages;

    // Throughput Chart Bar Heights
    [ObservableProperty]
    private ObservableCollection<DailyThroughputChartItem> _dailyThroughputItems = new();

    // ── Data Collections ──
    [ObservableProperty]
    private ObservableCollection<DashboardProjectItem> _recentProjects = new();

    [ObservableProperty]
    private ObservableCollection<RecentBatchItem> _recentBatches = new();

    [ObservableProperty]
    private ObservableCollection<DashboardJobItem> _activeJobs = new();

    [ObservableProperty]
    private ObservableCollection<DashboardActivityItem> _recentActivities = new();

    // ── Gauges & States ──
    [ObservableProperty]
    private string _workstationName = string.Empty;

    /// <summary>
    /// This resource lookup runs once, when the instance is created, so the initial text stays in
    /// the language active at that time until the status is refreshed.
    /// </summary>
    [ObservableProperty]
    private string _scannerStatusText = LocalizationService.Instance["DashV.S020"];

    // ── Computed data flags ────────────────────────
    [ObservableProperty]
    private bool _hasProjects;
    [ObservableProperty]
    private bool _hasRecentBatches;
    [ObservableProperty]
    private bool _hasActiveJobs;
    [ObservableProperty]
    private bool _hasRecentActivities;

    // ── Selected items ─────────────────────────────
    [ObservableProperty]
    private DashboardProjectItem? _selectedProject;

    [ObservableProperty]
    private RecentBatchItem? _selectedBatch;

    /// <summary>
    /// The scanner status service is the only optional dependency. Every other argument is stored
    /// as given.
    /// </summary>
    public DashboardViewModel(
        AppDbContext context,
        ProjectService projectService,
        ScannerService scannerService,
        DashboardStatisticsService pageStatistics,
        JobManager jobManager,
        INavigationService navigationService,
        ActiveSessionService activeSessionService,
        ScannerStatusService? scannerStatusService = null)
    {
        _context = context;
        _projectService = projectService;
        _scannerService = scannerService;
        _pageStatistics = pageStatistics;
        _jobManager = jobManager;
        _navigationService = navigationService;
        _activeSessionService = activeSessionService;
        // The null-forgiving operator silences the nullable warning only; a null argument is still
        // stored as null.
        _scannerStatusService = scannerStatusService!;
        // Takes the local computer's NetBIOS name at construction. It is not reloaded later.
        WorkstationName = Environment.MachineName;

        // Both publishers hold a reference to this instance through these handlers, so it stays
        // reachable while they live unless the handlers are removed.
        _jobManager.JobStatusChanged += OnJobStatusChanged;
        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Re-evaluates language-dependent text without awaiting the async reloads. Their tasks are
    /// discarded, so any exception they raise is not observed here.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        NotifySummaryProperties();
        // Rebuilding the filter list re-localizes the "entire system" label while keeping the
        // current selection.
        _ = LoadProjectFilterListAsync();
        _ = RefreshScannerStatusAsync();
        UpdateJobList();
        // Raising change notifications for the collection properties makes bound views re-read
        // them without querying the database again.
        OnPropertyChanged(nameof(RecentProjects));
        OnPropertyChanged(nameof(RecentBatches));
        OnPropertyChanged(nameof(RecentActivities));
    }

    /// <summary>
    /// The summary and label properties below have no backing fields, so they never raise
    /// PropertyChanged themselves. This must be called after the counters they read change, or
    /// after a language switch, or bound text stays stale.
    /// </summary>
    public void NotifySummaryProperties()
    {
        OnPropertyChanged(nameof(ActiveProjectsSummary));
        OnPropertyChanged(nameof(UnexportedBatchesSummary));
        OnPropertyChanged(nameof(ArchivedDocumentsSummary));
        OnPropertyChanged(nameof(QcApprovedPagesSummary));
        OnPropertyChanged(nameof(PipelineScanningBatchesSummary));
        OnPropertyChanged(nameof(PipelineScanningPagesSummary));
        OnPropertyChanged(nameof(PipelineSeparationDocsSummary));
        OnPropertyChanged(nameof(PipelineSeparationBatchesSummary));
        OnPropertyChanged(nameof(PipelineOcrPagesSummary));
        OnPropertyChanged(nameof(PipelineQcPagesSummary));
        OnPropertyChanged(nameof(PipelineRepositoryDocsSummary));
        OnPropertyChanged(nameof(TotalPagesSummary));
        OnPropertyChanged(nameof(QcPendingSummary));
        OnPropertyChanged(nameof(OcrProgressSummary));
        OnPropertyChanged(nameof(ArchiveExportSummary));
        OnPropertyChanged(nameof(SevenDayChartTitle));
        OnPropertyChanged(nameof(SevenDayChartSummary));
        OnPropertyChanged(nameof(OcrChartTitle));
        OnPropertyChanged(nameof(ProjectVolumeChartTitle));
        OnPropertyChanged(nameof(StorageKpiTitle));
        OnPropertyChanged(nameof(StorageKpiSubtext));
        OnPropertyChanged(nameof(OcrDoneLabel));
        OnPropertyChanged(nameof(OcrQueueLabel));
        OnPropertyChanged(nameof(OcrUnprocessedLabel));
    }

    /// <summary>
    /// Each of these properties returns a fixed non-English literal or an English literal, chosen
    /// by IsEnglish at the moment the binding reads it.
    /// </summary>
    public string SevenDayChartTitle
        => !LocalizationService.Instance.IsEnglish ? "Sản lượng 7 ngày qua" : "7-Day Output";

    /// <summary>
    /// The N0 format groups thousands using the current culture, so 1234 pages shows as "1,234"
    /// under an English culture.
    /// </summary>
    public string SevenDayChartSummary
        => !LocalizationService.Instance.IsEnglish
            ? $"Hôm nay: {TodayPagesCount:N0} trang · 7 ngày: {SevenDayPagesCount:N0} trang"
            : $"Today: {TodayPagesCount:N0} pages · 7d: {SevenDayPagesCount:N0} pages";

    public string OcrChartTitle
        => !LocalizationService.Instance.IsEnglish ? "Trạng thái xử lý trang" : "Page Processing Status";

    public string ProjectVolumeChartTitle
        => !LocalizationService.Instance.IsEnglish ? "Khối lượng theo dự án" : "Volume by Project";

    public string StorageKpiTitle
        => !LocalizationService.Instance.IsEnglish ? "Dung lượng lưu trữ" : "Storage";

    public string StorageKpiSubtext
        => !LocalizationService.Instance.IsEnglish
            ? $"Trung bình {AvgPagesPerDoc:0.#} trang/hồ sơ"
            : $"Avg {AvgPagesPerDoc:0.#} pages/doc";

    public string OcrDoneLabel
        => !LocalizationService.Instance.IsEnglish ? "Đã nhận dạng" : "Recognized";

    public string OcrQueueLabel
        => !LocalizationService.Instance.IsEnglish ? "Đang chờ" : "Pending";

    public string OcrUnprocessedLabel
        => !LocalizationService.Instance.IsEnglish ? "Chưa xử lý" : "Unprocessed";

    /// <summary>
    /// The non-English branch formats a localization resource by key with the same arguments, while
    /// the English text is fixed here. Wording changes may need to be made in both places.
    /// </summary>
    public string ActiveProjectsSummary
        => !LocalizationService.Instance.IsEnglish
            ? LocalizationService.Instance.Format("DashI.T001", ActiveProjects, UnexportedProjectsCount)
            : $"{ActiveProjects} active · {UnexportedProjectsCount} unexported";

    public string UnexportedBatchesSummary
        => !LocalizationService.Instance.IsEnglish
            ? LocalizationService.Instance.Format("DashI.T002", UnexportedBatchesCount)
            : $"{UnexportedBatchesCount} unexported batches";

    public string ArchivedDocumentsSummary
        => !LocalizationService.Instance.IsEnglish
            ? LocalizationService.Instance.Format("DashI.T003", ArchivedDocumentsCount, TotalPages)
            : $"{ArchivedDocumentsCount} archived · {TotalPages} pages";

    public string QcApprovedPagesSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T004", QcApproved) : $"{QcApproved:N0} approved pages";

    public string PipelineScanningBatchesSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T005", PipelineScanningCount) : $"{PipelineScanningCount} batches";

    /// <summary>
    /// The leading space lets this be appended after the batch summary, giving for example "3
    /// batches (120 pages)". The page figure is TotalPages.
    /// </summary>
    public string PipelineScanningPagesSummary
        => !LocalizationService.Instance.IsEnglish ? $" ({TotalPages} trang)" : $" ({TotalPages} pages)";

    public string PipelineSeparationDocsSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T006", TotalDocuments) : $"{TotalDocuments} documents";

    /// <summary>
    /// The English text also starts with a space and is written to follow the documents summary, as
    /// in "40 documents (from 5 batches)".
    /// </summary>
    public string PipelineSeparationBatchesSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T007", TotalBatches) : $" (from {TotalBatches} batches)";

    public string PipelineOcrPagesSummary
        => !LocalizationService.Instance.IsEnglish ? $"{OcrCompleted} trang" : $"{OcrCompleted} pages";

    public string PipelineQcPagesSummary
        => !LocalizationService.Instance.IsEnglish ? $"{QcApproved} trang" : $"{QcApproved} pages";

    public string PipelineRepositoryDocsSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T008", ArchivedDocumentsCount) : $"{ArchivedDocumentsCount} documents";

    public string TotalPagesSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T009", TotalPages) : $"Total {TotalPages:N0} pages";

    public string QcPendingSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T010", QcPending) : $"{QcPending:N0} pages awaiting QC";

    public string OcrProgressSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T011", OcrCompleted, OcrPending) : $"{OcrCompleted} completed · {OcrPending} pending";

    public string ArchiveExportSummary
        => !LocalizationService.Instance.IsEnglish ? LocalizationService.Instance.Format("DashI.T012", ArchivedDocumentsCount, UnexportedBatchesCount) : $"{ArchivedDocumentsCount} archived · {UnexportedBatchesCount} batches pending";

    /// <summary>
    /// Load dashboard data from database.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // A call that arrives while a load is running returns at once. This keeps overlapping
        // refreshes from issuing concurrent queries on the single context, which Entity Framework
        // does not allow.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;

        // Any exception from the steps below stops the remaining steps and is swallowed. The
        // finally block still clears IsLoading so the next call can run.
        try
        {
            // The filter options are fetched only on the first load. Later refreshes keep the
            // existing list unless a language switch rebuilds it.
            if (ProjectFilterList.Count == 0)
            {
                await LoadProjectFilterListAsync();
            }

            // The awaits are sequential because all of these steps share one context and must not
            // overlap.
            await LoadDashboardDataAsync();
            await LoadRecentActivitiesAsync();
            await RefreshScannerStatusAsync();
            UpdateJobList();
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds the project picker: an "entire system" option first, then each non-deleted project in
    /// name order. It tries to keep whichever option was selected before.
    /// </summary>
    private async Task LoadProjectFilterListAsync()
    {
        // The filter, ordering and projection to Id and name run in the database, so only the two
        // columns come back.
        var projects = await _context.Projects
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.Name)
            .Select(p => new ProjectFilterOption(p.Id, p.Name))
            .ToListAsync();

        // Guid.Empty marks this option as "all projects". Its English label is a literal, and the
        // other language comes from a resource key.
        var allOption = new ProjectFilterOption(
            Guid.Empty,
            LocalizationService.Instance.IsEnglish ? "Entire System" : LocalizationService.Instance["DashV.S023"]);
        
        var options = new System.Collections.Generic.List<ProjectFilterOption> { allOption };
        options.AddRange(projects);

        // The selected Id is captured before the list is replaced. If that project is no longer
        // returned, for example because it was deleted, FirstOrDefault yields null and selection
        // falls back to options[0], the all-projects entry.
        var currentSelectedId = SelectedProjectFilter?.Id ?? Guid.Empty;
        ProjectFilterList = new ObservableCollection<ProjectFilterOption>(options);
        SelectedProjectFilter = options.FirstOrDefault(o => o.Id == currentSelectedId) ?? options[0];
    }

    /// <summary>
    /// Loads the six newest activity log entries into display items. Database errors are swallowed,
    /// so a failed query leaves the previous list and flag untouched.
    /// </summary>
    private async Task LoadRecentActivitiesAsync()
    {
        try
        {
            // Sorting by CreatedAt descending before Take(6) means the database returns the six
            // most recent entries, or fewer if the table holds fewer.
            var logs = await _context.ActivityLogs
                .OrderByDescending(l => l.CreatedAt)
                .Take(6)
                .ToListAsync();

            var activityItems = logs.Select(l =>
            {
                // Icon and brush key are resolved together from the entry's category and action,
                // then placed on the item.
                var (icon, iconKey) = ResolveActivityIcon(l.Category, l.Action);
                // A null Description falls back to a formatted resource string built from the
                // action and the entity type, with a second resource used when the entity type is
                // also null. FormattedTime converts only UTC-kind timestamps to local time; Local
                // and Unspecified values are shown as stored.
                return new DashboardActivityItem
                {
                    Category = l.Category,
                    Action = l.Action,
                    ActionText = ResolveActionDisplay(l.Action),
                    ActionAppearance = ResolveActionAppearance(l.Action, l.Level),
                    Description = l.Description ?? LocalizationService.Instance.Format("dcs.T001", l.Action, l.EntityType ?? LocalizationService.Instance["dcs.T002"]),
                    TimeAgo = FormatRelativeTime(l.CreatedAt),
                    FormattedTime = (l.CreatedAt.Kind == DateTimeKind.Utc ? l.CreatedAt.ToLocalTime() : l.CreatedAt).ToString("dd/MM/yyyy HH:mm"),
                    Level = l.Level,
                    Icon = icon,
                    IconBrushKey = iconKey
                };
            }).ToList();

            // The collection is replaced in one assignment, so bound lists get a single property
            // change instead of one notification per added item.
            RecentActivities = new ObservableCollection<DashboardActivityItem>(activityItems);
            // Kept in step with the new collection so empty-state views switch when the log table
            // has no rows.
            HasRecentActivities = RecentActivities.Count > 0;
        }
        catch (Exception)
        {
            // Ignore DB errors
        }
    }
}
