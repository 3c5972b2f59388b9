/*
 * Partial dashboard view model holding the observable state that the dashboard binds to: QC and
 * OCR bar sizes, OCR counts and percentages, throughput figures, and the recent project, batch,
 * job and activity lists. Its relay commands log and then route through ShellNavigator.GetOrNull()
 * to other screens. Two of them enqueue an OCR-only job for a batch through ProcessingJobWorker
 * and then reload. Loads are gated by _loadSemaphore so only one runs at a time, and a
 * project-filter change starts a KPI reload only when no load is in progress.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenreLin.Desktop.Shell;
using RenreLin.Persistence;

namespace RenreLin.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// GridLength values the view binds to for sizing the QC needs-review and rejected bar
    /// segments.
    /// </summary>
    [ObservableProperty]
    private GridLength _qcNeedsReviewGridLength;

    [ObservableProperty]
    private GridLength _qcRejectedGridLength;

    [ObservableProperty]
    private int _ocrCompleted;

    [ObservableProperty]
    private int _ocrPending;

    [ObservableProperty]
    private int _ocrNone;

    [ObservableProperty]
    private int _ocrFailed;

    /// <summary>
    /// OCR shares as percentages, stored beside the raw counts above.
    /// </summary>
    [ObservableProperty]
    private double _ocrCompletedPercent;

    [ObservableProperty]
    private double _ocrPendingPercent;

    [ObservableProperty]
    private int _ocrOtherCount;

    [ObservableProperty]
    private double _ocrOtherPercent;

    /// <summary>
    /// GridLength values the view binds to for sizing the three OCR bar segments.
    /// </summary>
    [ObservableProperty]
    private GridLength _ocrCompletedGridLength;

    [ObservableProperty]
    private GridLength _ocrPendingGridLength;

    [ObservableProperty]
    private GridLength _ocrOtherGridLength;

    [ObservableProperty]
    private int _todayPagesCount;

    [ObservableProperty]
    private int _todayDocumentsCount;

    [ObservableProperty]
    private int _sevenDayPagesCount;

    [ObservableProperty]
    private double _sevenDayAvgPages;

    /// <summary>
    /// Declared with null! and no initializer, unlike the other collections below, so it stays null
    /// until it is assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DailyThroughputChartItem> _dailyThroughputItems = null!;

    [ObservableProperty]
    private bool _hasProjects;

    [ObservableProperty]
    private bool _hasRecentBatches;

    [ObservableProperty]
    private bool _hasActiveJobs;

    [ObservableProperty]
    private bool _hasRecentActivities;

    [ObservableProperty]
    private ObservableCollection<DashboardProjectItem> _recentProjects = new();

    [ObservableProperty]
    private DashboardProjectItem? _selectedProject;

    [ObservableProperty]
    private ObservableCollection<RecentBatchItem> _recentBatches = new();

    [ObservableProperty]
    private RecentBatchItem? _selectedBatch;

    [ObservableProperty]
    private ObservableCollection<DashboardJobItem> _activeJobs = new();

    [ObservableProperty]
    private ObservableCollection<DashboardActivityItem> _recentActivities = new();

    /// <summary>
    /// Toolkit change hook. A new non-null filter fires LoadKpiAndEntitiesAsync. A null filter, or
    /// a change while IsLoading is true, starts nothing, so a filter picked during a load is not
    /// reloaded from here.
    /// </summary>
    partial void OnSelectedProjectFilterChanged(ProjectFilterOption? value)
    {
        if (value is not null && !IsLoading)
        {
            // Fire-and-forget: the task is discarded, so its exceptions are not observed here.
            _ = LoadKpiAndEntitiesAsync();
        }
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // A zero timeout makes this a try-acquire. If a load already holds the gate, this call
        // returns at once instead of queuing a second load.
        if (!await _loadSemaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            await LoadDataInternalAsync();
        }
        finally
        {
            // Released in finally so a throwing load cannot leave the gate held, which would make
            // every later LoadDataAsync return without loading.
            _loadSemaphore.Release();
        }
    }

    [RelayCommand]
    private async Task NavigateToProjectDetailAsync(DashboardProjectItem? project)
    {
        if (project is null) return;
        Logger?.LogInformation("Navigating to project detail for ProjectId={ProjectId}", project.ProjectId);
        await Shell.ShellNavigator.GetOrNull()?.NavigateToProjectDetailAsync(project)!;
    }

    [RelayCommand]
    private async Task OpenBatchAsync(RecentBatchItem? batch)
    {
        if (batch is null) return;
        Logger?.LogInformation("Opening batch {BatchId}", batch.BatchId);
        await Shell.ShellNavigator.GetOrNull()?.NavigateToImportForProjectAsync(batch.ProjectId, batch.BatchId)!;
    }

    [RelayCommand]
    private void StartNewProject()
    {
        Logger?.LogInformation("Starting new project from dashboard");
        Shell.ShellNavigator.GetOrNull()?.NavigateToNewProject();
    }

    [RelayCommand]
    private async Task StartScanAsync()
    {
        Logger?.LogInformation("Navigating to Import for scan");
        // With no selected project this passes a null ProjectId and no batch, and asks the import
        // screen to begin scanning immediately.
        await Shell.ShellNavigator.GetOrNull()?.NavigateToImportForProjectAsync(SelectedProject?.ProjectId, null, autoStartScan: true)!;
    }

    [RelayCommand]
    private async Task StartProcessingAsync()
    {
        // Falls back to the first recent batch. For example, with nothing selected and
        // RecentBatches [B7, B3], B7 is used.
        var batchId = SelectedBatch?.BatchId ?? RecentBatches.FirstOrDefault()?.BatchId;
        if (batchId is null)
        {
            // With no batch at all, processing starts with a scan on the import screen instead.
            Logger?.LogInformation("No batch available; navigating to Import");
            await Shell.ShellNavigator.GetOrNull()?.NavigateToImportForProjectAsync(SelectedProject?.ProjectId, null, autoStartScan: true)!;
            return;
        }

        Logger?.LogInformation("Starting OCR for batch {BatchId}", batchId);
        try
        {
            // Resolved from the provider on each call. If the worker is not registered,
            // GetRequiredService throws, and the catch below logs the error.
            var processingWorker = _provider.GetRequiredService<RenreLin.Worker.ProcessingJobWorker>();
            // Fixed job settings: Tesseract provider, Japanese ("jpn") language, and no requested
            // concurrency.
            var result = await processingWorker.EnqueueOcrOnlyAsync(new RenreLin.Worker.Services.JobCommand
            {
                BatchId = batchId.Value,
                RequestedConcurrency = null,
                OcrEnabled = true,
                OcrProviderName = "Tesseract",
                OcrLanguage = "jpn"
            });

            Logger?.LogInformation("OCR job enqueued: JobId={JobId}", result.JobId);
            // Refreshes the dashboard. If another load holds the semaphore, this returns without
            // refreshing.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the dashboard is not reloaded.
            Logger?.LogError(ex, "Failed to start OCR for batch {BatchId}", batchId);
        }
    }

    [RelayCommand]
    private async Task StartOcrAsync()
    {
        // Picks the batch the same way as StartProcessingAsync, but with no batch it only logs and
        // stays on the dashboard.
        var batchId = SelectedBatch?.BatchId ?? RecentBatches.FirstOrDefault()?.BatchId;
        if (batchId is null)
        {
            Logger?.LogInformation("No batch available for OCR");
            return;
        }

        Logger?.LogInformation("Starting OCR for batch {BatchId}", batchId);
        try
        {
            var processingWorker = _provider.GetRequiredService<RenreLin.Worker.ProcessingJobWorker>();
            var result = await processingWorker.EnqueueOcrOnlyAsync(new RenreLin.Worker.Services.JobCommand
            {
                BatchId = batchId.Value,
                RequestedConcurrency = null,
                OcrEnabled = true,
                OcrProviderName = "Tesseract",
                OcrLanguage = "jpn"
            });
            Logger?.LogInformation("OCR job enqueued: JobId={JobId}", result.JobId);
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to start OCR for batch {BatchId}", batchId);
        }
    }

    [RelayCommand]
    private async Task OpenQcApprovalAsync()
    {
        Logger?.LogInformation("Opening QC approval for project");
        // Passes no project argument and only asks for the review tab to be active.
        await Shell.ShellNavigator.GetOrNull()?.NavigateToProjectDetailAsync(activateReviewTab: true);
    }

    [RelayCommand]
    private async Task OpenArchiveExportAsync()
    {
        Logger?.LogInformation("Opening archive/export for project");
        // Passes no project argument and only asks for the export tab to be active.
        await Shell.ShellNavigator.GetOrNull()?.NavigateToProjectDetailAsync(activateExportTab: true);
    }

    [RelayCommand]
    private void ManageDocuments()
    {
        Logger?.LogInformation("Opening document management");
        Shell.ShellNavigator.GetOrNull()?.NavigateToArchive();
    }

    [RelayCommand]
    private void Search()
    {
        Logger?.LogInformation("Opening project search");
        // Goes to the same archive screen as ManageDocuments; only the log message differs.
        Shell.ShellNavigator.GetOrNull()?.NavigateToArchive();
    }
}
