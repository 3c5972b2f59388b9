/*
 * Reacts to changes in the workspace view model's observable properties and hosts a few tool,
 * navigation and quick-create commands. Each partial On...Changed hook runs from the toolkit's
 * generated setter after a value changes. Most hooks re-raise dependent computed properties,
 * persist the new value under the "Scan" settings group, and update status text. The auto-scan and
 * folder-watch hooks also start or stop their background work unless the matching suppress flag is
 * set, so saved settings can be loaded without side effects. Busy-related flags all go through
 * RefreshBusyState, and the quick-create commands hand off to the shared quick-create flow object.
 */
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
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.ValueObjects;
using RenreLin.Imaging;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using RenreLin.Persistence;
using RenreLin.License;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;
using WpfHost = System.Windows.Application;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Split mode and the selector tool share one handler, and each passes its new value to
    /// HandleToolModeChanged.
    /// </summary>
    partial void OnIsSplitModeActiveChanged(bool value)
    {
        HandleToolModeChanged(value);
    }

    partial void OnIsSelectorToolActiveChanged(bool value)
    {
        HandleToolModeChanged(value);
    }

    /// <summary>
    /// A fresh UTC tick stamp gives the preview a new version before the dependent bindings are
    /// re-raised and the image reload starts. The reload is not awaited, so the status text is set
    /// right away.
    /// </summary>
    partial void OnIsShowingOriginalChanged(bool value)
    {
        _previewVersionStamp = DateTime.UtcNow.Ticks;
        OnPropertyChanged(nameof(PagePreviewSource));
        OnPropertyChanged(nameof(CurrentPageImageStatusText));
        OnPropertyChanged(nameof(IsCurrentPageProcessed));
        LoadPreviewImageAsync();
        StatusText = value ? LocalizationService.Instance["Scv.S177"] : LocalizationService.Instance["Scv.S178"];
    }

    /// <summary>
    /// Auto-process decides whether corner-hole and tear removal can be configured, so both are
    /// re-raised. The setting is written as "True" or "False" straight through the settings service
    /// without being awaited, not through SaveAppSettingAsync.
    /// </summary>
    partial void OnIsAutoProcessEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConfigureCornerHoleRemoval));
        OnPropertyChanged(nameof(CanConfigureTearRemoval));
        _ = _appSettingsService.SetValueAsync("AutoProcessEnabled", value ? "True" : "False");
        StatusText = value
            ? LocalizationService.Instance["Scv.S184"]
            : LocalizationService.Instance["Scv.S186"];
    }

    /// <summary>
    /// Turning auto-scan off asks any running session to stop and returns early. Turning it on sets
    /// the auto-scan status and starts a session attempt in the background. The suppress flag only
    /// skips the status text and the auto-start; the setting is saved and the stop request is sent
    /// either way.
    /// </summary>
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

    /// <summary>
    /// Only the saved value is clamped to 2..300 seconds and the property keeps what was set. For
    /// example, 1 is saved as "2" while the bound value stays 1.
    /// </summary>
    partial void OnAutoScanIdleDelaySecondsChanged(int value)
    {
        SaveAppSettingAsync("AutoScanIdleDelaySeconds", Math.Clamp(value, 2, 300).ToString(), "Scan", LocalizationService.Instance["Scv.S089"]);
    }

    partial void OnAutoScanIdleTimeoutMinutesChanged(int value)
    {
        // Same clamp pattern for 0..240 minutes: setting 500 saves "240".
        SaveAppSettingAsync("AutoScanIdleTimeoutMinutes", Math.Clamp(value, 0, 240).ToString(), "Scan", LocalizationService.Instance["Scv.S091"]);
    }

    /// <summary>
    /// Enabling while the suppress flag is set only updates the watch status text and leaves the
    /// watcher stopped. Disabling always stops it with a status message.
    /// </summary>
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

    /// <summary>
    /// A null path is saved as an empty string. Changing the path while watching is enabled calls
    /// StartFolderWatch again with the new path.
    /// </summary>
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

    /// <summary>
    /// Choosing option 2 asks for confirmation in a Yes/No warning, unless the suppress flag is
    /// set.
    /// </summary>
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
            // If the user declines, the backing field is written directly, so this hook does not
            // run again. The change notifications are then raised by hand, and 1 is saved instead
            // of 2.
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
        // Clamped to 2..120 seconds before saving, so 1 is saved as "2".
        SaveAppSettingAsync("ScanFolderQuietSeconds", Math.Clamp(value, 2, 120).ToString(), "Scan", LocalizationService.Instance["Scv.S090"]);
    }

    partial void OnFolderWatchIncludeSubfoldersChanged(bool value)
    {
        // bool.ToString gives "True" or "False", the same format the other hooks write explicitly.
        SaveAppSettingAsync("ScanFolderIncludeSubfolders", value.ToString(), "Scan", LocalizationService.Instance["Scv.S093"]);
    }

    partial void OnFolderWatchIngestExistingChanged(bool value)
    {
        SaveAppSettingAsync("ScanFolderIngestExisting", value.ToString(), "Scan", LocalizationService.Instance["Scv.S074"]);
    }

    /// <summary>
    /// A null selection never overwrites the last known scanner, but the status service still
    /// receives the null. The 350 passed to the warm-session sync is interpreted by
    /// SyncWarmScannerSession.
    /// </summary>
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
        // Refreshing the scanner list changes whether scanning may run, so the scan command's
        // CanExecute is queried again.
        ScanCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// When an export finishes and a path is already set, the notification is shown. When an export
    /// starts, any visible notification is hidden. The busy state is refreshed in both cases.
    /// </summary>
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
        // Handles a path that arrives after the export flag has already cleared. A path set during
        // an export is shown by the IsExporting hook once the export ends.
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

    partial void OnSelectedMetadataTemplateChanged(MetadataTemplate? oldValue, MetadataTemplate value)
    {
        // Returns while templates are being synchronized, when no document is selected, or when
        // the value no longer equals the current property because a later change replaced it.
        if (_isSynchronizingTemplate || SelectedDocument is null || value != SelectedMetadataTemplate)
        {
            return;
        }

        if (value is not null)
        {
            // The document type is updated in memory and in the database only when it differs.
            // Metadata is then reloaded for the chosen template.
            if (SelectedDocument.DocumentType != value.DocumentType)
            {
                SelectedDocument.DocumentType = value.DocumentType;
                _ = UpdateDocumentTypeInDbAsync(SelectedDocument);
            }

            _ = LoadMetadataForDocumentAsync(SelectedDocument, value);
        }
        else
        {
            // Clearing the template clears the document type and removes all metadata fields and
            // visual badges.
            SelectedDocument.DocumentType = null;
            _ = UpdateDocumentTypeInDbAsync(SelectedDocument);
            MetadataFields.Clear();
            MetadataVisualBadges.Clear();
        }
    }

    partial void OnIsSpecialDocumentChanged(bool value)
    {
        // Validation reruns when errors are already shown, so turning the flag off can clear them,
        // and also whenever the flag is turned on.
        if (HasValidationErrors || value)
        {
            ValidateMetadata();
        }
    }

    partial void OnApplyNamingModeToExistingPagesChanged(bool value)
    {
        // Skipped while suppressed, so loading the saved value does not write it back.
        if (!_suppressNamingTemplatePersist)
        {
            SaveAppSettingAsync("ApplyNamingToExistingPages", value ? "True" : "False", "Scan", "Áp dụng chế độ đặt tên cho cả trang đã quét");
        }
    }

    partial void OnIsPageOrderAnalysisRunningChanged(bool value)
    {
        // The analysis flag feeds the idle, busy and emergency-stop properties, so the emergency
        // stop command also queries its CanExecute again.
        OnPropertyChanged(nameof(IsPageOrderAnalysisIdle));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanEmergencyStop));
        EmergencyStopCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ToggleAutoScan()
    {
        // Flipping the property runs OnIsAutoScanEnabledChanged, which saves the setting and
        // starts or stops the session.
        IsAutoScanEnabled = !IsAutoScanEnabled;
    }

    [RelayCommand]
    private void ToggleFolderWatch()
    {
        IsFolderWatchEnabled = !IsFolderWatchEnabled;
    }

    [RelayCommand]
    private void DismissExportNotification()
    {
        IsExportNotificationVisible = false;
    }

    [RelayCommand]
    private void OpenProjects()
    {
        // Switching to the projects window starts an explicit close of the current window if it is
        // not already a projects window. Every workspace window is flagged to skip the
        // mandatory-close path, and the new window becomes the main window before the old one
        // closes.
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
            DataContext = _serviceProvider.GetRequiredService<ProjectListViewModel>()
        };
        // The projects window becomes the application's main window and is shown before the
        // current window is closed.
        WpfHost.Current.MainWindow = win;
        win.Show();

        if (_currentWindow != null)
            _currentWindow.Close();

        // Workspace windows still open are closed later, at background priority, after the current
        // close has run.
        WpfHost.Current.Dispatcher.BeginInvoke(() =>
        {
            // ToList takes a snapshot, because closing windows changes the collection during the
            // loop.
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
        // The quick-create commands all hand off to the shared flow object, and none of them pass
        // a cancellable token.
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
}
