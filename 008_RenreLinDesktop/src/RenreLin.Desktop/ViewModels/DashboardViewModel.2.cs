using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenreLin.Persistence;

namespace RenreLin.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{




























    partial void OnSelectedProjectFilterChanged(ProjectFilterOption? value)
    {
        if (value is not null && !IsLoading)
        {
            _ = LoadKpiAndEntitiesAsync();
        }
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
        await Shell.ShellNavigator.GetOrNull()?.NavigateToImportForProjectAsync(SelectedProject?.ProjectId, null, autoStartScan: true)!;
    }

    [RelayCommand]
    private async Task StartProcessingAsync()
    {
        var batchId = SelectedBatch?.BatchId ?? RecentBatches.FirstOrDefault()?.BatchId;
        if (batchId is null)
        {
            Logger?.LogInformation("No batch available; navigating to Import");
            await Shell.ShellNavigator.GetOrNull()?.NavigateToImportForProjectAsync(SelectedProject?.ProjectId, null, autoStartScan: true)!;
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
        await Shell.ShellNavigator.GetOrNull()?.NavigateToProjectDetailAsync(activateReviewTab: true);
    }

    [RelayCommand]
    private async Task OpenArchiveExportAsync()
    {
        Logger?.LogInformation("Opening archive/export for project");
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
        Shell.ShellNavigator.GetOrNull()?.NavigateToArchive();
    }
}
