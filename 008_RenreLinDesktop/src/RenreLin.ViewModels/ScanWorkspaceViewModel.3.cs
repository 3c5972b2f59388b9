using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using RenreLin.Application.Interfaces;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.ValueObjects;
using RenreLin.ImageProcessing.Abstractions;
using RenreLin.ImageProcessing.Utilities;
using RenreLin.Imaging;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using RenreLin.Pdf.Abstractions;
using RenreLin.Persistence;
using RenreLin.License;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;
using WpfHost = System.Windows.Application;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    partial void OnIsSplitModeActiveChanged(bool value)
    {
        HandleToolModeChanged(value);
    }

    partial void OnIsSelectorToolActiveChanged(bool value)
    {
        HandleToolModeChanged(value);
    }

    partial void OnIsShowingOriginalChanged(bool value)
    {
        _previewVersionStamp = DateTime.UtcNow.Ticks;
        OnPropertyChanged(nameof(PagePreviewSource));
        OnPropertyChanged(nameof(CurrentPageImageStatusText));
        OnPropertyChanged(nameof(IsCurrentPageProcessed));
        LoadPreviewImageAsync();
        StatusText = value ? LocalizationService.Instance["Scv.S177"] : LocalizationService.Instance["Scv.S178"];
    }

    partial void OnIsAutoProcessEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConfigureCornerHoleRemoval));
        OnPropertyChanged(nameof(CanConfigureTearRemoval));
        _ = _appSettingsService.SetValueAsync("AutoProcessEnabled", value ? "True" : "False");
        StatusText = value
            ? LocalizationService.Instance["Scv.S184"]
            : LocalizationService.Instance["Scv.S186"];
    }

    partial void OnIsAutoScanEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAutoScanActive));
        SaveAppSettingAsync("AutoScanEnabled", value ? "True" : "False", "Scan", LocalizationService.Instance["Scv.S119"]);

        if (!value)
        {
            RequestAutoScanStop();
            if (!_suppressAutoScanAutoStart)
            {
                StatusText = LocalizationService.Instance["Scv.S185"];
            }

            return;
        }

        AutoScanStatusText = LocalizationService.Instance["Scv.S084"];
        if (!_suppressAutoScanAutoStart)
        {
            StatusText = LocalizationService.Instance["Scv.S183"];
            _ = TryStartAutoScanSessionAsync();
        }
    }

    partial void OnAutoScanIdleDelaySecondsChanged(int value)
    {
        SaveAppSettingAsync("AutoScanIdleDelaySeconds", Math.Clamp(value, 2, 300).ToString(), "Scan", LocalizationService.Instance["Scv.S089"]);
    }

    partial void OnAutoScanIdleTimeoutMinutesChanged(int value)
    {
        SaveAppSettingAsync("AutoScanIdleTimeoutMinutes", Math.Clamp(value, 0, 240).ToString(), "Scan", LocalizationService.Instance["Scv.S091"]);
    }

    partial void OnIsFolderWatchEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFolderWatchActive));
        SaveAppSettingAsync("ScanFolderEnabled", value ? "True" : "False", "Scan", LocalizationService.Instance["Scv.S118"]);

        if (value)
        {
            if (_suppressFolderWatchAutoStart)
            {
                FolderWatchStatusText = LocalizationService.Instance["Scv.S078"];
            }
            else
            {
                StartFolderWatch();
            }
        }
        else
        {
            StopFolderWatch(LocalizationService.Instance["Scv.S208"]);
        }
    }

    partial void OnFolderWatchPathChanged(string value)
    {
        SaveAppSettingAsync("ScanFolderPath", value ?? string.Empty, "Scan", LocalizationService.Instance["Scv.S098"]);

        if (IsFolderWatchEnabled && !_suppressFolderWatchAutoStart)
        {
            StartFolderWatch();
        }
    }

    partial void OnFolderWatchGroupingIndexChanged(int value)
    {
        OnPropertyChanged(nameof(FolderWatchGroupingLabel));
        SaveAppSettingAsync("ScanFolderGrouping", value.ToString(), "Scan", LocalizationService.Instance["Scv.S032"]);
    }

    partial void OnFolderWatchAfterImportIndexChanged(int value)
    {
        OnPropertyChanged(nameof(FolderWatchAfterImportLabel));
        if (value == 2 && !_suppressFolderWatchAutoStart
            && System.Windows.MessageBox.Show(
                   LocalizationService.Instance["scan2.X03"]
                   + LocalizationService.Instance["Scv.S050"]
                   + LocalizationService.Instance["scan2.X05"]
                   + LocalizationService.Instance["Scv.S101"],
                   LocalizationService.Instance["Scv.S136"],
                   System.Windows.MessageBoxButton.YesNo,
                   System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            _folderWatchAfterImportIndex = 1;
            OnPropertyChanged(nameof(FolderWatchAfterImportIndex));
            OnPropertyChanged(nameof(FolderWatchAfterImportLabel));
            SaveAppSettingAsync("ScanFolderAfterImport", "1", "Scan", LocalizationService.Instance["Scv.S139"]);
            return;
        }

        SaveAppSettingAsync("ScanFolderAfterImport", value.ToString(), "Scan", LocalizationService.Instance["Scv.S139"]);
    }

    partial void OnFolderWatchQuietSecondsChanged(int value)
    {
        SaveAppSettingAsync("ScanFolderQuietSeconds", Math.Clamp(value, 2, 120).ToString(), "Scan", LocalizationService.Instance["Scv.S090"]);
    }

    partial void OnFolderWatchIncludeSubfoldersChanged(bool value)
    {
        SaveAppSettingAsync("ScanFolderIncludeSubfolders", value.ToString(), "Scan", LocalizationService.Instance["Scv.S093"]);
    }

    partial void OnFolderWatchIngestExistingChanged(bool value)
    {
        SaveAppSettingAsync("ScanFolderIngestExisting", value.ToString(), "Scan", LocalizationService.Instance["Scv.S074"]);
    }

    partial void OnSelectedScannerChanged(ScannerInfo value)
    {
        if (value is not null)
        {
            _lastKnownSelectedScanner = value;
        }

        _scannerStatusService?.UpdateSelection(value);
        SyncWarmScannerSession(350);
    }

    partial void OnIsScanningChanged(bool value)
    {
        RefreshBusyState();
        OnPropertyChanged(nameof(IsBreakPointChipVisible));
    }

    partial void OnIsRefreshingScannersChanged(bool value)
    {
        ScanCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsExportingChanged(bool value)
    {
        if (!value && !string.IsNullOrEmpty(LastExportPath))
        {
            ShowExportNotificationWithAutoDismiss();
        }
        else if (value)
        {
            IsExportNotificationVisible = false;
        }

        RefreshBusyState();
    }

    partial void OnLastExportPathChanged(string value)
    {
        if (!string.IsNullOrEmpty(value) && !IsExporting)
        {
            ShowExportNotificationWithAutoDismiss();
        }
    }

    partial void OnIsOcrRunningChanged(bool value)
    {
        RefreshBusyState();
    }

    partial void OnIsImportingFilesChanged(bool value)
    {
        RefreshBusyState();
    }

    partial void OnIsImageProcessingChanged(bool value)
    {
        RefreshBusyState();
    }

    partial void OnIsAutoOcrEnabledChanged(bool value)
    {
        SaveAutoOcrEnabledSettingAsync(value);
    }

    partial void OnIsAutoMetadataEnabledChanged(bool value)
    {
        SaveAutoMetadataEnabledSettingAsync(value);
    }

    partial void OnCanvasDisplayWidthChanged(double value)
        => RefreshVisualBadgesPlacement();

    partial void OnCanvasDisplayHeightChanged(double value)
        => RefreshVisualBadgesPlacement();

    partial void OnSelectedMetadataTemplateChanged(MetadataTemplate value)
    {
        if (_isSynchronizingTemplate || SelectedDocument is null)
        {
            return;
        }

        if (value is not null)
        {
            if (SelectedDocument.DocumentType != value.DocumentType)
            {
                SelectedDocument.DocumentType = value.DocumentType;
                _ = UpdateDocumentTypeInDbAsync(SelectedDocument);
            }

            _ = LoadMetadataForDocumentAsync(SelectedDocument, value);
        }
        else
        {
            SelectedDocument.DocumentType = null;
            _ = UpdateDocumentTypeInDbAsync(SelectedDocument);
            MetadataFields.Clear();
            MetadataVisualBadges.Clear();
        }
    }

    partial void OnIsSpecialDocumentChanged(bool value)
    {
        if (HasValidationErrors || value)
        {
            ValidateMetadata();
        }
    }

    partial void OnApplyNamingModeToExistingPagesChanged(bool value)
    {
        if (!_suppressNamingTemplatePersist)
        {
            SaveAppSettingAsync("ApplyNamingToExistingPages", value ? "True" : "False", "Scan", "Áp dụng chế độ đặt tên cho cả trang đã quét");
        }
    }

    partial void OnIsPageOrderAnalysisRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPageOrderAnalysisIdle));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanEmergencyStop));
        EmergencyStopCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void OpenSeparationProfileManager()
    {
        _navCoordinator.RequestNavigate<SeparationProfileManagerViewModel>();
    }

    [RelayCommand]
    private async Task ReSplitDocumentsAsync()
    {
        if (IsScanning || IsExporting || IsImageProcessing || IsOcrRunning || _pending.PreparingBatch ||
            _pending.ComposingBatch || _importReviewService.HasPending)
        {
            StatusText = LocalizationService.Instance["Scv.S169"];
            ShowStatusToast(LocalizationService.Instance["Scv.S169"], "Warning");
            return;
        }
        SaveCurrentPageDocumentType();
        var docs = Documents.ToList();
        if (docs.Count != 0)
        {
            var queued = EnqueueCurrentDocumentsForSplit(LocalizationService.Instance["Scv.S170"]);
            IsBusy = true;
            StatusText = LocalizationService.Instance["Scv.S169"];
            OpenSeparationProfileManager();
            ShowStatusToast(queued
                ? LocalizationService.Instance["Scv.S171"]
                : LocalizationService.Instance["Scv.S169"], queued
                    ? LocalizationService.Instance["Ok"]
                    : "Info");
            return;
        }

        StatusText = LocalizationService.Instance["Scv.S172"];
        ShowStatusToast(LocalizationService.Instance["Scv.S172"], "Warning");
    }

    [RelayCommand(CanExecute = nameof(CanUndoDocumentStructure))]
    private async Task UndoDocumentStructureAsync()
    {
        if (_pending.UndoStructureChange is null || _pending.UndoStructureChange.Count == 0)
        {
            return;
        }

        var oldDocs = Documents.ToList();
        if (oldDocs.Count > 0)
        {
            _ = _separationSuggestionService.RecordDecisionAsync(
                CloneDocumentsForDecision(oldDocs),
                rejected: true,
                source: "undo-document-structure");
        }

        var previousSnapshots = _pending.UndoStructureChange;
        var previousSelectedDocumentId = _pending.UndoSelectedDocumentBase;
        await PersistUndoDocumentStructureCoreAsync(previousSnapshots, previousSelectedDocumentId);

        var folderPath = GetCurrentFolderPath();
        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            if (oldDocs.Count > 0)
            {
                StageStructureBackup(folderPath, oldDocs);
            }
            StageStructureBackup(folderPath, Documents.ToList());
        }

        StatusText = LocalizationService.Instance["Scv.S173"];

        ShowStatusToast(LocalizationService.Instance["Scv.S173"], "Warning");
    }

    [RelayCommand]
    private async Task ToggleManualBreakAsync()
    {
        var ctx = _pageNavigation.GetCurrentBreakContext(_loadedBatches, SelectedPage, AvailableBatchGroups.ToArray());
        var batch = ctx.Batch;
        var page = ctx.Page;
        if (batch is null || page is null)
        {
            var hasFolder = !string.IsNullOrWhiteSpace(GetCurrentFolderPath());
            var emptyHint = hasFolder
                ? LocalizationService.Instance["Scv.S174"]
                : LocalizationService.Instance["Scv.S175"];
            StatusText = emptyHint;
            ShowStatusToast(emptyHint, "Info");
            return;
        }

        if (page.Index <= 0)
        {
            StatusText = LocalizationService.Instance["Scv.S176"];
            ShowStatusToast(LocalizationService.Instance["Scv.S176"], "Info");
            return;
        }

        var isProcessingFile = batch.File is not null;
        var originalMode = isProcessingFile
            ? (page.ManualBreakBeforeOverride ?? batch.Configuration.ManualBreakMode)
            : batch.Configuration.ManualBreakMode;
        var targetMode = originalMode == ManualBreakMode.None
            ? ManualBreakMode.BeforePage
            : ManualBreakMode.None;
        var historySnapshots = isProcessingFile
            ? batch.Pages.Select(_overrideBreakService.CreatePageConfigurationSnapshot).ToList()
            : null;
        var previousSelectedDocumentId = SelectedDocument?.Id;
        var targetedDocumentCountEstimate = isProcessingFile
            ? _overrideBreakService.PreviewRecalculatedDocumentCount(batch)
            : _overrideBreakService.PreviewTargetedDocumentCount(batch);

        if (isProcessingFile)
        {
            _overrideBreakService.SetBreakBeforeOverride(batch, page, targetMode);
            await UpdateManualBreakModeInDbAsync(page);
        }
        else
        {
            _overrideBreakService.SetBaseBreakMode(batch, targetMode);
            await UpdateBatchManualBreakModeInDbAsync(batch);
        }

        if (AvailableBatchGroups.FirstOrDefault(item => ReferenceEquals(item, batch)) is { } visibleBatch)
        {
            _pageNavigation.ApplyBreakConfiguration(visibleBatch, new BreakConfigurationViewModel
            {
                ManualBreakMode = visibleBatch.Configuration.ManualBreakMode,
                SeparatorEnabled = visibleBatch.Configuration.SeparatorEnabled,
                DetectorStrategy = visibleBatch.Configuration.DetectorStrategy.ToString(),
                VisualRegionJson = visibleBatch.Configuration.VisualRegionJson
            });
            visibleBatch.IsDirty = false;
        }

        if (targetedDocumentCountEstimate >= 50)
        {
            IsBusy = true;
            StatusText = LocalizationService.Instance["Scv.S172"];
            ShowStatusToast(LocalizationService.Instance["Scv.S172"], "Warning");
            _ = Task.Delay(2000).ContinueWith(_ => IsBusy = false, TaskScheduler.Default);
        }
        else
        {
            RebuildDocuments();
            SelectDocumentCore(previousSelectedDocumentId);
            StatusText = LocalizationService.Instance["Scv.S190"];
        }

        if (isProcessingFile && historySnapshots is { Count: > 0 })
        {
            PushStructureHistory(new StructureChange(
                batch,
                historySnapshots,
                isProcessingFile
                    ? LocalizationService.Instance["Scv.S190"]
                    : LocalizationService.Instance["Scv.S193"],
                previousSelectedDocumentId));
        }
    }

    [RelayCommand]
    private Task GenerateSeparatorSheetsAsync()
    {
        if (EditorTabSelectedIndex != 2)
        {
            _toastService.ShowStatusToastOnSaveTab = true;
            EditorTabSelectedIndex = 2;
        }

        return ToggleSeparatorBuilderAsync();
    }

    [RelayCommand]
    private async Task SaveBreakConfigurationAsync()
    {
        if (IsFileQueueMode)
        {
            if (SelectedAvailableBatch is null)
            {
                StatusText = LocalizationService.Instance["Scv.S165"];
                return;
            }

            await SaveBatchConfigurationAsync(SelectedAvailableBatch);
            StatusText = LocalizationService.Instance["Scv.S191"];
            ShowStatusToast(LocalizationService.Instance["Scv.S192"], "Success");
            return;
        }

        if (SelectedPage is null)
        {
            return;
        }

        SelectedPage.BreakConfigurationOverride = new BreakConfigurationViewModel
        {
            ManualBreakMode = ManualBreakMode,
            SeparatorEnabled = SeparatorEnabled,
            DetectorStrategy = SelectedDetectorStrategy.ToString(),
            VisualRegionJson = VisualRegionJson
        };

        SelectedPage.DocumentStartOverride = null;
        ClearSubsequentSelectionsCore(SelectedPage, "metadata-clear-save");

        var autoResult = await AutoMetadataTimed(GetScanFolderPath(), SelectedPage);
        if (autoResult is not null)
        {
            await ApplyAutomaticMetadataResultAsync(SelectedPage, autoResult);
        }
        
        await SerializePageConfigurationAsync(SelectedPage);
        StatusText = LocalizationService.Instance["Scv.S191"];
        ShowStatusToast(LocalizationService.Instance["Scv.S192"], "Success");
    }

    [RelayCommand]
    private async Task SaveBreakOverrideForBatchAsync()
    {
        if (!IsFileQueueMode || SelectedAvailableBatch is null)
        {
            return;
        }

        SelectedAvailableBatch.Configuration.ManualBreakMode = ManualBreakMode;
        SelectedAvailableBatch.Configuration.SeparatorEnabled = SeparatorEnabled;
        SelectedAvailableBatch.Configuration.DetectorStrategy = SelectedDetectorStrategy;
        SelectedAvailableBatch.Configuration.VisualRegionJson = VisualRegionJson;

        await SaveBatchConfigurationAsync(SelectedAvailableBatch);
        StatusText = "Đã lưu cấu hình ngắt tập riêng biệt cho file này.";
        ShowStatusToast("Đã lưu cấu hình ngắt tập cho file này.", "Success");
    }

    [RelayCommand]
    private async Task ClearBreakOverrideForBatchAsync()
    {
        if (!IsFileQueueMode || SelectedAvailableBatch is null || SelectedAvailableBatch.File is null)
        {
            return;
        }

        var defaultConfig = _breakConfigurationService.GetEffectiveBreakConfiguration(Project, CurrentFolderDocumentType, null);
        SelectedAvailableBatch.Configuration.ManualBreakMode = defaultConfig.ManualBreakMode;
        SelectedAvailableBatch.Configuration.SeparatorEnabled = defaultConfig.SeparatorEnabled;
        SelectedAvailableBatch.Configuration.DetectorStrategy = defaultConfig.DetectorStrategy;
        SelectedAvailableBatch.Configuration.VisualRegionJson = defaultConfig.VisualRegionJson;

        await SaveBatchConfigurationAsync(SelectedAvailableBatch);
        StatusText = "Đã khôi phục cấu hình ngắt tập chung cho file này.";
        ShowStatusToast("Đã khôi phục cấu hình ngắt tập dùng chung.", "Success");
    }

    [RelayCommand]
    private void DismissScannerDeviceError()
    {
        HasScannerDeviceError = false;
        ScannerDeviceErrorMessage = null;
    }

    [RelayCommand]
    private void DismissStatusToast()
    {
        _toastService.DismissStatus();
    }

    [RelayCommand]
    private void SetDocumentViewMode(string mode)
    {
        DocumentViewMode = string.Equals(mode, "File", StringComparison.OrdinalIgnoreCase) 
            ? DocumentViewMode.File 
            : DocumentViewMode.Image;
    }

    [RelayCommand]
    private void SelectCompanionPage()
    {
        if (_documentStorage.SelectionManager.SelectedDocument is not { } selectedDoc) return;

        var batch = _pageNavigation.GetCurrentBatch(
            _loadedBatches,
            SelectedPage,
            SelectedAvailableBatch,
            null);

        PageViewModel? foundCompanion = null;

        if (batch is not null)
        {
            foundCompanion = batch.Pages.FirstOrDefault(p =>
                p.Index != selectedDoc.StartPage.Index &&
                _documentLoadingService.GetPageBaseName(p) == selectedDoc.DisplayName &&
                p.IsScannedBackSide == !selectedDoc.StartPage.IsScannedBackSide);
        }

        if (foundCompanion is not null)
        {
            SelectDocumentPageCore(foundCompanion);
        }
    }

    [RelayCommand]
    private void SelectDocumentPage(PageViewModel? page)
    {
        if (page != null)
        {
            SelectDocumentPageCore(page);
        }
    }

    [RelayCommand]
    private void ToggleAutoScan()
    {
        IsAutoScanEnabled = !IsAutoScanEnabled;
    }

    [RelayCommand]
    private void ClearFailedProcessingNotice()
    {
        HasFailedProcessingNotice = false;
        LastFailedProcessingNoticePages = [];
    }

    [RelayCommand]
    private void ToggleFolderWatch()
    {
        IsFolderWatchEnabled = !IsFolderWatchEnabled;
    }

    [RelayCommand]
    private void BrowseFolderWatchPath()
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = LocalizationService.Instance["Scv.S026"],
            UseDescriptionForTitle = true
        };

        if (!string.IsNullOrWhiteSpace(FolderWatchPath) && Directory.Exists(FolderWatchPath))
        {
            dialog.SelectedPath = FolderWatchPath;
        }

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            FolderWatchPath = dialog.SelectedPath;
        }
    }

    [RelayCommand]
    private void OpenFolderWatchPath()
    {
        if (string.IsNullOrWhiteSpace(FolderWatchPath) || !Directory.Exists(FolderWatchPath))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = FolderWatchPath,
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void ResetFolderWatchCounters()
    {
        _folderWatchProcessedCount = 0;
        _folderWatchRecognizedCount = 0;
        _folderWatchRejectedCount = 0;
        _folderWatchLastFiles = [];
        OnPropertyChanged(nameof(FolderWatchSummaryText));
        OnPropertyChanged(nameof(FolderWatchLastSummaryText));
        StatusText = LocalizationService.Instance["Scv.S042"];
    }

    [RelayCommand]
    private void DismissExportNotification()
    {
        IsExportNotificationVisible = false;
    }

    [RelayCommand]
    private void OpenProjects()
    {
        if (_currentWindow != null && _currentWindow is not Views.ProjectsWindow)
            BeginExplicitCloseAndClearPendingSave();

        foreach (System.Windows.Window window in WpfHost.Current.Windows)
        {
            if (window is Views.ScanWorkspaceWindow)
                ((dynamic)window).IgnoreMandatoryClose = true;
        }

        if (_currentWindow != null)
        {
            _currentWindow.IgnoreMandatoryClose = true;
            _currentWindow.IsClosingWithMainWindow = true;
        }

        var win = new Views.ProjectsWindow
        {
            DataContext = _serviceProvider.GetRequiredService<ProjectShellViewModel>()
        };
        WpfHost.Current.MainWindow = win;
        win.Show();

        if (_currentWindow != null)
            _currentWindow.Close();

        WpfHost.Current.Dispatcher.BeginInvoke(() =>
        {
            foreach (System.Windows.Window window in WpfHost.Current.Windows.Cast<System.Windows.Window>().ToList())
            {
                if (window is Views.ScanWorkspaceWindow)
                    window.Close();
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    [RelayCommand]
    private async Task OpenQuickCreateAsync()
    {
        await _quickCreateFlow.OpenAsync(CancellationToken.None);
    }

    [RelayCommand]
    private void CancelQuickCreate()
    {
        _quickCreateFlow.Cancel();
    }

    [RelayCommand]
    private void BrowseQuickCreateFolder()
    {
        _quickCreateFlow.BrowseFolder();
    }

    [RelayCommand]
    private async Task ConfirmQuickCreateAsync()
    {
        await _quickCreateFlow.ConfirmAsync(CancellationToken.None);
    }

    [RelayCommand(CanExecute = nameof(CanOcr))]
    private async Task OcrCurrentPageAsync()
    {
        if (SelectedPage is null)
        {
            OcrStatusText = LocalizationService.Instance["scv2.S97"];
            return;
        }

        IsOcrRunning = true;
        OcrStatusText = LocalizationService.Instance["Scv.S030"];

        try
        {
            var pagesToProcess = new List<PageViewModel> { SelectedPage };
            await RunOcrOnPagesAsync(pagesToProcess, onlyMissing: false, cancellationToken: CancellationToken.None);

            OcrStatusText = LocalizationService.Instance["Scv.S003"];
        }
        finally
        {
            IsOcrRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOcr))]
    private async Task OcrAllPagesAsync()
    {
        if (Documents.Count == 0)
        {
            OcrStatusText = LocalizationService.Instance["Scv.S058"];
            return;
        }

        IsOcrRunning = true;
        OcrStatusText = string.Format(LocalizationService.Instance["Scv.S008"], TotalPages);

        try
        {
            var pagesToProcess = Documents.SelectMany(d => d.Pages).ToList();
            var processed = await RunOcrOnPagesAsync(pagesToProcess, onlyMissing: false, cancellationToken: CancellationToken.None);

            if (processed == 0)
            {
                if (_documentStorage.Documents.Count > 0)
                {
                    OcrStatusText = LocalizationService.Instance["Scv.S064"];
                }
            }
            else
            {
                OcrStatusText = LocalizationService.Instance["Scv.S009"];
            }
        }
        catch (Exception ex)
        {
            OcrStatusText = $"{LocalizationService.Instance["Scv.S010"]}: {ex.Message}";
        }
        finally
        {
            IsOcrRunning = false;
        }
    }

    [RelayCommand]
    private async Task ExtractMetadataAsync()
    {
        if (SelectedMetadataTemplate is null)
        {
            OcrStatusText = LocalizationService.Instance["Scv.S032"];
            return;
        }

        IsOcrRunning = true;
        OcrStatusText = LocalizationService.Instance["Scv.S033"];

        try
        {
            var processed = 0;
            var successCount = 0;

            foreach (var document in Documents.ToList())
            {
                var pages = document.Pages.Where(p => !p.IsOcrProcessed).ToList();
                if (pages.Count == 0)
                    continue;

                OcrStatusText = $"OCR for {document.DisplayName} ({processed + 1}/{Documents.Count})";

                try
                {
                    var result = await _metadataExtractionService.ExtractAsync(
                        pages.Select(MapPage).ToArray(),
                        MapTemplate(SelectedMetadataTemplate),
                        default(CancellationToken));

                    if (result.Success)
                    {
                        document.RunBarcode = result.BarcodeText ?? string.Empty;
                        document.RunOcr = result.OcrText ?? string.Empty;
                        document.MetadataValues.Clear();
                        foreach (var kvp in result.Values)
                        {
                            document.MetadataValues[kvp.Key] = kvp.Value ?? string.Empty;
                        }

                        if (result.MissingRequiredFields.Count > 0)
                        {
                            OcrStatusText = $"{document.DisplayName}: Metadata extracted with {result.MissingRequiredFields.Count} missing required fields.";
                        }

                        successCount++;
                    }
                }
                catch
                {
                    // Best-effort metadata extraction for the remaining pages.
                }

                processed++;
            }

            await LoadMetadataForDocumentAsync(SelectedDocument, SelectedMetadataTemplate);
            SelectedDocument?.UpdatePreview();

            OcrStatusText = processed == 0
                ? LocalizationService.Instance["Scv.S034"]
                : string.Format(LocalizationService.Instance["Scv.S035"], successCount, processed);
        }
        finally
        {
            IsOcrRunning = false;
        }
    }

    [RelayCommand]
    private async Task RefreshScannersAsync()
    {
        IsRefreshingScanners = true;

        try
        {
            await LoadScannerDevicesAsync(preserveSelection: true);
        }
        finally
        {
            IsRefreshingScanners = false;
        }
    }
}
