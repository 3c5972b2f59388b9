/*
 * A WPF view model for a reports screen. It loads the project list, turns named time presets into
 * date ranges, and fetches period statistics, OCR confidence distribution, QC error breakdown and
 * batch rows from ReportService. It also filters batch rows locally by search text, loads scan
 * performance data from an optional statistics service, and exports a detailed report to xlsx or
 * csv. Filter properties trigger reloads through their generated change hooks, while two flags
 * stop batch assignments from firing one load per property. InitializeAsync fills the projects
 * under the same semaphore that LoadStatsAsync uses, then loads stats and scan performance, and
 * each new stats load cancels the previous one through _loadCts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;
using RenreLin.License;
using RenreLin.Persistence;

namespace RenreLin.ViewModels;

public partial class ReportsViewModel : ObservableObject, IDisposable
{
    private readonly AppDbContext _context;
    private readonly ReportService _reportService;
    /// <summary>
    /// A count of one serializes the project load in InitializeAsync with every LoadStatsAsync run,
    /// so two loads never write the result properties at the same time.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Belongs to the most recent LoadStatsAsync call. A newer call cancels it and replaces it, and
    /// the finally block compares against it to decide which call clears IsLoading.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Optional. When it is null, exporting is not gated by any feature check.
    /// </summary>
    private readonly LicenseManager? _licenseManager;
    /// <summary>
    /// True while InitializeAsync replaces Projects and SelectedProject, so
    /// OnSelectedProjectChanged does not start a load in the middle of initialization.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Optional. When it is null, LoadScanPerformanceAsync clears the rows and reports no data
    /// instead of querying.
    /// </summary>
    private readonly IScanStatisticsService? _scanStatistics;
    /// <summary>
    /// Set while code assigns several filter properties in a row. Each property hook then returns
    /// early, and the caller decides whether a single load follows.
    /// </summary>
    private bool _isSuppressingFilterReload;

    [ObservableProperty]
    private ObservableCollection<Project> _projects = [];

    [ObservableProperty]
    private ObservableCollection<string> _timePresets = [];

    [ObservableProperty]
    private string _selectedTimePreset = string.Empty;

    [ObservableProperty]
    private Project? _selectedProject;

    [ObservableProperty]
    private DateTime? _fromDate;

    [ObservableProperty]
    private DateTime? _toDate;

    [ObservableProperty]
    private string _searchBatchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isExporting;

    [ObservableProperty]
    private string _exportMessage = string.Empty;

    [ObservableProperty]
    private string _lastExportedFilePath = string.Empty;

    [ObservableProperty]
    private string _lastExportedFileName = string.Empty;

    [ObservableProperty]
    private bool _isExportSuccess;

    [ObservableProperty]
    private int _periodPages;

    [ObservableProperty]
    private double _periodAvgConfidence;

    [ObservableProperty]
    private double _periodFirstPassYield;

    [ObservableProperty]
    private int _periodReadyDocuments;

    [ObservableProperty]
    private OcrConfidenceDistribution _ocrDistribution = new();

    [ObservableProperty]
    private ObservableCollection<QcErrorCategoryItem> _qcErrors = [];

    [ObservableProperty]
    private int _totalQcErrors;

    [ObservableProperty]
    private bool _hasQcErrors;

    /// <summary>
    /// The full batch rows from the last successful load. Assigning a new collection runs
    /// ApplyBatchFilter through OnBatchItemsChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BatchReportItem> _batchItems = [];

    /// <summary>
    /// The subset of BatchItems matching SearchBatchText. The grid totals below are computed from
    /// this subset only, not from all rows.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BatchReportItem> _filteredBatchItems = [];

    [ObservableProperty]
    private BatchReportItem? _selectedBatchItem;

    [ObservableProperty]
    private int _totalGridBatches;

    [ObservableProperty]
    private int _totalGridDocuments;

    [ObservableProperty]
    private int _totalGridPages;

    [ObservableProperty]
    private int _totalGridQcApproved;

    [ObservableProperty]
    private int _totalGridQcRejected;

    /// <summary>
    /// Approved pages as a percentage of total pages over the filtered rows, rounded to one
    /// decimal.
    /// </summary>
    [ObservableProperty]
    private double _avgGridQcApprovedRate;

    // ── Scan performance (reports audit) ──

    [ObservableProperty]
    private ObservableCollection<ScanPerformanceRow> _scanPerformanceRows = [];

    [ObservableProperty]
    private ScanStatisticsAggregate _scanPerformanceAggregate = new();

    /// <summary>
    /// True when the last scan performance load produced at least one row. HasNoData is its
    /// negation and is raised through OnHasDataChanged.
    /// </summary>
    [ObservableProperty]
    private bool _hasData;

    public bool HasNoData => !HasData;

    partial void OnHasDataChanged(bool value) => OnPropertyChanged(nameof(HasNoData));

    [ObservableProperty]
    private bool _isScanPerfLoading;

    /// <summary>
    /// These texts are computed from ScanPerformanceAggregate and have no setter, so
    /// OnScanPerformanceAggregateChanged must raise their notifications or bound labels would keep
    /// showing the old aggregate.
    /// </summary>
    public string ScanPerfSessionsText =>
        ScanPerformanceAggregate.SessionCount.ToString("N0", CultureInfo.CurrentCulture);

    public string ScanPerfPagesText =>
        ScanPerformanceAggregate.PageCount.ToString("N0", CultureInfo.CurrentCulture);

    public string ScanPerfAvgScanText =>
        ScanPerformanceRow.FormatDuration(ScanPerformanceAggregate.AverageScanMsPerPage);

    public string ScanPerfAvgProcessingText =>
        ScanPerformanceRow.FormatDuration(ScanPerformanceAggregate.AverageProcessingMsPerPage);

    public string ScanPerfAvgOcrText =>
        ScanPerformanceRow.FormatDuration(ScanPerformanceAggregate.AverageOcrMsPerPage);

    public string ScanPerfPpmText =>
        ScanPerformanceAggregate.AveragePagesPerMinute.ToString("F1", CultureInfo.CurrentCulture);

    partial void OnScanPerformanceAggregateChanged(ScanStatisticsAggregate value)
    {
        OnPropertyChanged(nameof(ScanPerfSessionsText));
        OnPropertyChanged(nameof(ScanPerfPagesText));
        OnPropertyChanged(nameof(ScanPerfAvgScanText));
        OnPropertyChanged(nameof(ScanPerfAvgProcessingText));
        OnPropertyChanged(nameof(ScanPerfAvgOcrText));
        OnPropertyChanged(nameof(ScanPerfPpmText));
    }

    /// <summary>
    /// Backing fields are set directly instead of through the generated properties, so no change
    /// hooks fire and no load starts here. The project list begins with only the "all projects"
    /// entry, whose Guid.Empty id later code reads as "no project filter". The LanguageChanged
    /// subscription is removed again in Dispose.
    /// </summary>
    public ReportsViewModel(AppDbContext context, ReportService reportService, IScanStatisticsService? scanStatistics = null, LicenseManager? licenseManager = null)
    {
        _context = context;
        _reportService = reportService;
        _scanStatistics = scanStatistics;
        _licenseManager = licenseManager;

        _timePresets = CreateTimePresetCollection();
        _selectedTimePreset = _timePresets[0];

        _projects =
        [
            new Project { Id = Guid.Empty, Name = LocalizationService.Instance["Reports.AllProjects"] }
        ];
        _selectedProject = _projects[0];

        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;

    }

    /// <summary>
    /// Only the "all projects" placeholder is renamed, since real project names are data. Raising
    /// Projects and SelectedProject refreshes bindings that show the renamed entry.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (Projects.Count > 0 && Projects[0].Id == Guid.Empty)
        {
            Projects[0].Name = LocalizationService.Instance["Reports.AllProjects"];
            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(SelectedProject));
        }
        UpdateTimePresetLabels();
    }

    /// <summary>
    /// Reloads only the scan performance section. Period stats and batch rows are refreshed through
    /// LoadStatsAsync.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync() => await LoadScanPerformanceAsync();

    public async Task InitializeAsync()
    {
        await _loadLock.WaitAsync();
        try
        {
            // Suppresses the load that assigning SelectedProject below would otherwise start. Both
            // loads run explicitly after the lock is released.
            _isInitializing = true;

            try
            {
                // Soft-deleted projects are excluded, and the rest are sorted by name after the
                // "all" entry.
                var projects = await _context.Projects
                    .Where(p => !p.IsDeleted)
                    .OrderBy(p => p.Name)
                    .ToListAsync();

                var allOption = new Project
                {
                    Id = Guid.Empty,
                    Name = LocalizationService.Instance["Reports.AllProjects"]
                };

                var withAll = new ObservableCollection<Project> { allOption };
                foreach (var project in projects)
                    withAll.Add(project);

                // Replace the whole collection at once so the UI binding refreshes in one step
                Projects = withAll;
                SelectedProject = withAll[0];
            }
            finally
            {
                _isInitializing = false;
            }
        }
        catch (Exception)
        {
            // Silence to avoid premature UI crash if db isn't seeded yet
        }
        finally
        {
            // Released before the loads below, because LoadStatsAsync waits on the same
            // non-reentrant semaphore and would block forever if it were still held. If the
            // project query failed, Projects keeps its previous content.
            _loadLock.Release();
        }

        // Stats load first, then scan performance, using whatever project selection initialization
        // left in place.
        await LoadStatsAsync();
        await LoadScanPerformanceAsync();
    }

    /// <summary>
    /// Runs without the semaphore or any cancellation token, so it does not wait for or interrupt a
    /// stats load.
    /// </summary>
    public async Task LoadScanPerformanceAsync()
    {
        if (_scanStatistics is null)
        {
            ScanPerformanceRows = [];
            HasData = false;
            return;
        }

        try
        {
            IsScanPerfLoading = true;
            var filter = BuildScanStatisticsFilter();

            // Both queries start before either is awaited, so they run concurrently with the same
            // filter. The awaits after WhenAll only collect results that have already completed.
            var sessionsTask = _scanStatistics.GetRecentSessionsAsync(filter);
            var aggregateTask = _scanStatistics.GetAggregateAsync(filter);
            await Task.WhenAll(sessionsTask, aggregateTask);

            var sessions = await sessionsTask;
            ScanPerformanceRows = new ObservableCollection<ScanPerformanceRow>(
                sessions.Select(ScanPerformanceRow.From));
            ScanPerformanceAggregate = await aggregateTask;
            HasData = ScanPerformanceRows.Count > 0;
        }
        catch (Exception)
        {
            // On failure, the rows and aggregate keep their previous values, and HasData still
            // reflects those rows.
            HasData = ScanPerformanceRows.Count > 0;
        }
        finally
        {
            IsScanPerfLoading = false;
        }
    }

    /// <summary>
    /// A null or Guid.Empty project becomes a null ProjectId, meaning all projects. Dates become
    /// UTC day boundaries, and at most 200 sessions are requested.
    /// </summary>
    private ScanStatisticsFilter BuildScanStatisticsFilter()
    {
        var filter = new ScanStatisticsFilter
        {
            ProjectId = SelectedProject?.Id == Guid.Empty ? null : SelectedProject?.Id,
            From = FromDate.HasValue ? ToUtcStartOfDay(FromDate.Value) : null,
            To = ToDate.HasValue ? ToUtcEndOfDay(ToDate.Value) : null,
            Limit = 200
        };
        return filter;
    }

    /// <summary>
    /// Treats the picked date as local midnight and converts it to UTC. In UTC+7, 00:00 local
    /// becomes 17:00 UTC on the previous day.
    /// </summary>
    private static DateTime ToUtcStartOfDay(DateTime localDate) =>
        DateTime.SpecifyKind(localDate.Date, DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// The last tick of the local day, so a range whose From and To are the same date still covers
    /// that whole day.
    /// </summary>
    private static DateTime ToUtcEndOfDay(DateTime localDate) =>
        DateTime.SpecifyKind(localDate.Date.AddDays(1).AddTicks(-1), DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// The order is significant. Index 0 is the "all" preset used by the constructor and by reset,
    /// and UpdateTimePresetLabels relies on the same order to keep the selection across languages.
    /// </summary>
    private static ObservableCollection<string> CreateTimePresetCollection() =>
    [
        LocalizationService.Instance["Reports.PresetAll"],
        LocalizationService.Instance["Reports.PresetToday"],
        LocalizationService.Instance["Reports.PresetYesterday"],
        LocalizationService.Instance["Reports.PresetWeek"],
        LocalizationService.Instance["Reports.PresetThisWeek"],
        LocalizationService.Instance["Reports.PresetMonth"],
        LocalizationService.Instance["Reports.PresetLastMonth"],
        LocalizationService.Instance["Reports.PresetLast30Days"],
        LocalizationService.Instance["Reports.PresetQuarter"],
        LocalizationService.Instance["Reports.PresetLastQuarter"],
        LocalizationService.Instance["Reports.PresetQ1"],
        LocalizationService.Instance["Reports.PresetQ2"],
        LocalizationService.Instance["Reports.PresetQ3"],
        LocalizationService.Instance["Reports.PresetQ4"],
        LocalizationService.Instance["Reports.PresetYear"],
        LocalizationService.Instance["Reports.PresetLastYear"]
    ];

    /// <summary>
    /// Labels change text with the language, so the selection is carried over by index. The
    /// suppression flag makes the preset hook return early, so dates are neither recomputed nor
    /// reloaded.
    /// </summary>
    private void UpdateTimePresetLabels()
    {
        _isSuppressingFilterReload = true;
        try
        {
            var currentIndex = TimePresets.IndexOf(SelectedTimePreset);
            TimePresets = CreateTimePresetCollection();
            // If the old label is not found (index -1), the selection stays as the
            // previous-language string.
            if (currentIndex >= 0 && currentIndex < TimePresets.Count)
            {
                SelectedTimePreset = TimePresets[currentIndex];
            }
        }
        finally
        {
            _isSuppressingFilterReload = false;
        }
    }

    /// <summary>
    /// All filters are reset under suppression so that exactly one stats load runs at the end. The
    /// SearchBatchText hook ignores the flag and still refilters the grid at once.
    /// </summary>
    [RelayCommand]
    public async Task ResetFiltersAsync()
    {
        _isSuppressingFilterReload = true;
        try
        {
            SelectedProject = Projects.Count > 0 ? Projects[0] : null;
            SelectedTimePreset = TimePresets.Count > 0 ? TimePresets[0] : string.Empty;
            FromDate = null;
            ToDate = null;
            SearchBatchText = string.Empty;
        }
        finally
        {
            _isSuppressingFilterReload = false;
        }

        await LoadStatsAsync();
    }

    /// <summary>
    /// Starts the load without awaiting it. LoadStatsAsync catches its own exceptions, and a later
    /// change cancels this load.
    /// </summary>
    partial void OnSelectedProjectChanged(Project? value)
    {
        if (_isInitializing || _isSuppressingFilterReload) return;
        _ = LoadStatsAsync();
    }

    /// <summary>
    /// Compares the chosen label with the current localized strings, and any unmatched label falls
    /// to the "all" branch. Both dates are set under suppression so their own hooks do not start
    /// two extra loads, and one load follows at the end.
    /// </summary>
    partial void OnSelectedTimePresetChanged(string value)
    {
        if (string.IsNullOrEmpty(value) || _isInitializing || _isSuppressingFilterReload) return;

        var today = DateTime.Today;

        _isSuppressingFilterReload = true;
        try
        {
            if (value == LocalizationService.Instance["Reports.PresetToday"])
            {
                FromDate = today;
                ToDate = today;
            }
            else if (value == LocalizationService.Instance["Reports.PresetYesterday"])
            {
                var yesterday = today.AddDays(-1);
                FromDate = yesterday;
                ToDate = yesterday;
            }
            else if (value == LocalizationService.Instance["Reports.PresetWeek"])
            {
                // The last seven days including today, so the start is today minus six days.
                FromDate = today.AddDays(-6);
                ToDate = today;
            }
            else if (value == LocalizationService.Instance["Reports.PresetThisWeek"])
            {
                var currentDayOfWeek = (int)today.DayOfWeek; // 0=Sun, 1=Mon...6=Sat
                // Count days since last Monday (0=Sun counts as 6 days back to Monday)
                var daysToMonday = (7 + (currentDayOfWeek - 1)) % 7;
                var monday = today.AddDays(-daysToMonday);
                FromDate = monday;
                ToDate = monday.AddDays(6);
            }
            else if (value == LocalizationService.Instance["Reports.PresetMonth"])
            {
                FromDate = new DateTime(today.Year, today.Month, 1);
                ToDate = today;
            }
            else if (value == LocalizationService.Instance["Reports.PresetLastMonth"])
            {
                var firstOfThisMonth = new DateTime(today.Year, today.Month, 1);
                // In March, for example, From is the first of February and To is the day before
                // the first of March, the last day of February.
                FromDate = firstOfThisMonth.AddMonths(-1);
                ToDate = firstOfThisMonth.AddDays(-1);
            }
            else if (value == LocalizationService.Instance["Reports.PresetLast30Days"])
            {
                // Thirty days including today.
                FromDate = today.AddDays(-29);
                ToDate = today;
            }
            else if (value == LocalizationService.Instance["Reports.PresetQuarter"])
            {
                // For month 8, (8 - 1) / 3 + 1 = 3, so startMonth is 7 and endMonth is 9. ToDate
                // is the last day of the quarter even if it is still ahead.
                var currentQuarter = (today.Month - 1) / 3 + 1; // 1, 2, 3, 4
                var startMonth = (currentQuarter - 1) * 3 + 1; // 1, 4, 7, 10
                var endMonth = startMonth + 2;
                FromDate = new DateTime(today.Year, startMonth, 1);
                ToDate = new DateTime(today.Year, endMonth, DateTime.DaysInMonth(today.Year, endMonth));
            }
            else if (value == LocalizationService.Instance["Reports.PresetLastQuarter"])
            {
                var currentQuarter = (today.Month - 1) / 3 + 1;
                // Quarter 1 wraps to quarter 4 of the previous year, so both month and year
                // change.
                var prevQuarter = currentQuarter == 1 ? 4 : currentQuarter - 1;
                var prevYear = currentQuarter == 1 ? today.Year - 1 : today.Year;
                var startMonth = (prevQuarter - 1) * 3 + 1;
                var endMonth = startMonth + 2;
                FromDate = new DateTime(prevYear, startMonth, 1);
                ToDate = new DateTime(prevYear, endMonth, DateTime.DaysInMonth(prevYear, endMonth));
            }
            else if (value == LocalizationService.Instance["Reports.PresetQ1"])
            {
                // The fixed quarters always refer to the current calendar year.
                FromDate = new DateTime(today.Year, 1, 1);
                ToDate = new DateTime(today.Year, 3, 31);
            }
            else if (value == LocalizationService.Instance["Reports.PresetQ2"])
            {
                FromDate = new DateTime(today.Year, 4, 1);
                ToDate = new DateTime(today.Year, 6, 30);
            }
            else if (value == LocalizationService.Instance["Reports.PresetQ3"])
            {
                FromDate = new DateTime(today.Year, 7, 1);
                ToDate = new DateTime(today.Year, 9, 30);
            }
            else if (value == LocalizationService.Instance["Reports.PresetQ4"])
            {
                FromDate = new DateTime(today.Year, 10, 1);
                ToDate = new DateTime(today.Year, 12, 31);
            }
            else if (value == LocalizationService.Instance["Reports.PresetYear"])
            {
                FromDate = new DateTime(today.Year, 1, 1);
                ToDate = new DateTime(today.Year, 12, 31);
            }
            else if (value == LocalizationService.Instance["Reports.PresetLastYear"])
            {
                FromDate = new DateTime(today.Year - 1, 1, 1);
                ToDate = new DateTime(today.Year - 1, 12, 31);
            }
            else // All
            {
                FromDate = null;
                ToDate = null;
            }
        }
        finally
        {
            _isSuppressingFilterReload = false;
        }

        _ = LoadStatsAsync();
    }

    partial void OnFromDateChanged(DateTime? value)
    {
        if (_isInitializing || _isSuppressingFilterReload) return;
        _ = LoadStatsAsync();
    }

    partial void OnToDateChanged(DateTime? value)
    {
        if (_isInitializing || _isSuppressingFilterReload) return;
        _ = LoadStatsAsync();
    }

    /// <summary>
    /// Search text only filters rows already loaded and never queries the database.
    /// </summary>
    partial void OnSearchBatchTextChanged(string value)
    {
        ApplyBatchFilter();
    }

    partial void OnBatchItemsChanged(ObservableCollection<BatchReportItem> value)
    {
        ApplyBatchFilter();
    }

    [RelayCommand]
    public async Task LoadStatsAsync()
    {
         // Cancels the previous call before waiting. An older call still queued on the semaphore
         // will then see cancellation and exit without writing anything.
         _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var ct = cts.Token;

        await _loadLock.WaitAsync();
        try
        {
            // Checked after acquiring the lock, because a newer call may have arrived while this
            // one was waiting.
            if (ct.IsCancellationRequested) return;
            IsLoading = true;

            var projectId = SelectedProject?.Id == Guid.Empty ? null : SelectedProject?.Id;

            // 1) Period stats
            var periodStats = await _reportService.GetProductionPeriodStatsAsync(projectId, FromDate, ToDate, ct);
            // Each check stops before the next group of properties is written. Groups already
            // written by this call stay in place.
            if (ct.IsCancellationRequested) return;

            PeriodPages = periodStats.PeriodPages;
            PeriodAvgConfidence = periodStats.AvgOcrConfidence;
            PeriodFirstPassYield = periodStats.FirstPassYieldPercent;
            PeriodReadyDocuments = periodStats.ReadyForArchiveDocs;

            // 2) OCR Distribution
            var ocrDistribution = await _reportService.GetOcrConfidenceDistributionAsync(projectId, FromDate, ToDate, ct);
            if (ct.IsCancellationRequested) return;
            OcrDistribution = ocrDistribution;

            // 3) QC Error Breakdown
            var qcErrors = await _reportService.GetQcErrorBreakdownAsync(projectId, FromDate, ToDate, ct);
            if (ct.IsCancellationRequested) return;

            QcErrors = new ObservableCollection<QcErrorCategoryItem>(qcErrors);
            // The total is the sum of each category's Count, and HasQcErrors follows from it.
            TotalQcErrors = qcErrors.Sum(e => e.Count);
            HasQcErrors = TotalQcErrors > 0;

            // 4) Batch report items
            var batchItems = await _reportService.GetBatchReportItemsAsync(projectId, FromDate, ToDate, ct);
            if (ct.IsCancellationRequested) return;

            // Assigning BatchItems already runs ApplyBatchFilter through OnBatchItemsChanged.
            BatchItems = new ObservableCollection<BatchReportItem>(batchItems);
            ApplyBatchFilter();
        }
        catch (OperationCanceledException)
        {
            // expected when a newer call cancels this one
        }
        catch (Exception)
        {
            // Silence aggregate crash; metrics will remain on their previous values
        }
        finally
        {
            // Only the newest call clears IsLoading. A superseded call leaves it set because the
            // newer call is still running and will clear it.
            if (_loadCts?.Token == ct)
                IsLoading = false;
            // Released in finally so a cancelled or failing call never blocks later loads. On a
            // general failure, metrics written before the failing step stay updated.
            _loadLock.Release();
        }
    }


    public void ApplyBatchFilter()
    {
        // Works on a copy of the current rows. A null or empty collection resets every grid total
        // to zero.
        var allItems = BatchItems?.ToList() ?? [];
        if (allItems.Count == 0)
        {
            FilteredBatchItems = [];
            TotalGridBatches = 0;
            TotalGridDocuments = 0;
            TotalGridPages = 0;
            TotalGridQcApproved = 0;
            TotalGridQcRejected = 0;
            AvgGridQcApprovedRate = 0;
            return;
        }

        IEnumerable<BatchReportItem> filtered = allItems;

        if (!string.IsNullOrWhiteSpace(SearchBatchText))
        {
            // A trimmed, case-insensitive substring match against batch code, project name or
            // creator. Null fields never match.
            var filter = SearchBatchText.Trim().ToLowerInvariant();
            filtered = filtered.Where(b =>
                (b.BatchCode != null && b.BatchCode.ToLowerInvariant().Contains(filter)) ||
                (b.ProjectName != null && b.ProjectName.ToLowerInvariant().Contains(filter)) ||
                (b.CreatedBy != null && b.CreatedBy.ToLowerInvariant().Contains(filter)));
        }

        var result = filtered.ToList();
        FilteredBatchItems = new ObservableCollection<BatchReportItem>(result);

        // Calculate running totalized summary statistics based on the filtered results
        TotalGridBatches = result.Count;
        TotalGridDocuments = result.Sum(b => b.DocumentCount);
        TotalGridPages = result.Sum(b => b.TotalPages);
        TotalGridQcApproved = result.Sum(b => b.QcApprovedPages);
        TotalGridQcRejected = result.Sum(b => b.QcRejectedPages);
        // For example, 450 approved out of 600 pages gives 75.0. Zero pages gives 0 instead of
        // dividing by zero.
        AvgGridQcApprovedRate = TotalGridPages > 0 
            ? Math.Round((double)TotalGridQcApproved / TotalGridPages * 100.0, 1) 
            : 0;
    }

    [RelayCommand]
    private async Task ExportReportAsync()
    {
        // License feature gate
        if (_licenseManager is not null && !_licenseManager.IsFeatureAllowed("ExportData"))
        {
            // The block runs only when a license manager exists and denies the feature. It shows
            // the lock reason and returns before any file dialog opens.
            ExportMessage = _licenseManager.GetFeatureLockReason("ExportData");
            IsExportSuccess = false;
            System.Windows.MessageBox.Show(ExportMessage,
                LocalizationService.Instance["SetV.S058"],
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var projectId = SelectedProject?.Id == Guid.Empty ? null : SelectedProject?.Id;
        // Spaces in the project name become underscores for the suggested file name. The "all
        // projects" case uses a fixed token instead.
        var projectNameSafe = SelectedProject != null && SelectedProject.Id != Guid.Empty
            ? SelectedProject.Name.Replace(" ", "_")
            : "Toan_He_Thong";

        // Filter index 1 is the xlsx entry, matching the default extension and suggested name.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx|CSV UTF-8 (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".xlsx",
            FilterIndex = 1,
            FileName = $"{LocalizationService.Instance["Reports.ExportFilePrefix"]}_{projectNameSafe}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            Title = LocalizationService.Instance["Reports.SaveDialogTitle"]
        };

        if (dialog.ShowDialog() == true)
        {
            IsExporting = true;
            IsExportSuccess = false;
            ExportMessage = LocalizationService.Instance["Reports.Exporting"];

            try
            {
                var filePath = dialog.FileName;

                // The format follows the chosen path's extension, not the selected filter. Any
                // path not ending in .csv, including one picked under "All files", is written as
                // xlsx.
                if (filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    await _reportService.ExportDetailedReportCsvAsync(projectId, FromDate, ToDate, filePath);
                }
                else
                {
                    await _reportService.ExportDetailedReportXlsxAsync(projectId, FromDate, ToDate, filePath);
                }

                // Stored only after a successful export. OpenExportFolder and OpenExportFile use
                // this path.
                LastExportedFilePath = filePath;
                LastExportedFileName = Path.GetFileName(filePath);
                IsExportSuccess = true;
                ExportMessage = LocalizationService.Instance.Format("Reports.ExportSuccessFormat", filePath);

                var title = LocalizationService.Instance["Reports.ExportSuccessDialogTitle"];
                var result = System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("Reports.ExportSuccessDialogMessage", filePath),
                    title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                // Answering Yes opens Explorer on the exported file.
                if (result == MessageBoxResult.Yes)
                {
                    OpenExportFolder();
                }
            }
            catch (Exception ex)
            {
                // The error message includes the exception text, and the stored export path from
                // any earlier success is kept.
                IsExportSuccess = false;
                ExportMessage = LocalizationService.Instance.Format("Reports.ExportErrorFormat", ex.Message);
                System.Windows.MessageBox.Show(ExportMessage, LocalizationService.Instance["repvm.S001"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsExporting = false;
            }
        }
    }

    [RelayCommand]
    public void OpenExportFolder()
    {
        // Returns quietly when nothing has been exported or the file has since been removed.
        if (string.IsNullOrEmpty(LastExportedFilePath) || !File.Exists(LastExportedFilePath)) return;
        try
        {
            // Explorer's /select switch opens the containing folder with the file highlighted. The
            // path is quoted so spaces survive.
            Process.Start("explorer.exe", $"/select,\"{LastExportedFilePath}\"");
        }
        catch (Exception)
        {
            // Ignore failures on opening directory explorer
        }
    }

    [RelayCommand]
    public void OpenExportFile()
    {
        if (string.IsNullOrEmpty(LastExportedFilePath) || !File.Exists(LastExportedFilePath)) return;
        try
        {
            // UseShellExecute opens the file with the application associated with its extension.
            Process.Start(new ProcessStartInfo
            {
                FileName = LastExportedFilePath,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Ignore failures on opening file
        }
    }

    [RelayCommand]
    public void DismissExportAlert()
    {
        // Hides the export banner only. The last exported path stays available for the open
        // commands.
        IsExportSuccess = false;
        ExportMessage = string.Empty;
    }

    /// <summary>
    /// Unsubscribing from the static LocalizationService keeps the event from holding this view
    /// model alive. Any in-flight stats load is cancelled before its token source and the semaphore
    /// are disposed.
    /// </summary>
    public void Dispose()
    {
        LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
