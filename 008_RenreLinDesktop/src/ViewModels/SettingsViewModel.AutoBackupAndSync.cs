/*
 * Manages the settings screen's automatic backup and central-server sync options. Backup choices
 * are stored in the app settings store as the localized labels the user picked.
 * ApplyAutoBackupSettings then maps those labels to hours, a retention count and a BackupType,
 * hands them to the backup service, and may start a catch-up backup when the last run is older
 * than the interval. Manual and automatic backups share the service's ProgressChanged event, and
 * IsBackupInProgress decides which handler updates the UI. Each successful AutoBackupCompleted
 * event records a round-trip UTC timestamp that the catch-up check later reads back.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.License;
using RenreLin.Shared;
using RenreLin.Sync.Models;
using MessageBox = System.Windows.MessageBox;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task SaveAutoBackupSettingsAsync()
    {
        // Turning backup on is refused without the BackupRestore feature, and the flag is reset so
        // the toggle shows that nothing was saved. Turning it off skips the license check, so a
        // disabled state can always be stored.
        if (IsAutoBackupEnabled && !_licenseManager.IsFeatureAllowed("BackupRestore"))
        {
            IsAutoBackupEnabled = false;
            StatusMessage = _licenseManager.GetFeatureLockReason("BackupRestore");
            MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Passing allowCatchUp as true lets enabling the feature start an overdue backup at
            // once.
            await SaveAutoBackupSettingsSilentlyAsync(allowCatchUp: true);
            StatusMessage = IsAutoBackupEnabled
                ? LocalizationService.Instance.Format("SetI.T056", SelectedAutoBackupInterval)
                : LocalizationService.Instance["SetV.S183"];
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T057", ex.Message);
        }
    }

    /// <summary>
    /// Writes the five AutoBackup keys one after another and then reconfigures the service. The
    /// values are the displayed labels, not numbers, so ApplyAutoBackupSettings must match them
    /// against the current localized strings. If any write throws, the later keys are not written
    /// and the service is not reconfigured.
    /// </summary>
    private async Task SaveAutoBackupSettingsSilentlyAsync(bool allowCatchUp = true)
    {
        await _appSettingsService.SetValueAsync("AutoBackup:Enabled", IsAutoBackupEnabled.ToString(), "Backup", LocalizationService.Instance["SetV.S127"], default);
        await _appSettingsService.SetValueAsync("AutoBackup:Interval", SelectedAutoBackupInterval, "Backup", LocalizationService.Instance["SetV.S055"], default);
        await _appSettingsService.SetValueAsync("AutoBackup:MaxCount", SelectedAutoBackupMaxCount, "Backup", LocalizationService.Instance["SetV.S106"], default);
        await _appSettingsService.SetValueAsync("AutoBackup:Path", AutoBackupPath, "Backup", LocalizationService.Instance["SetV.S110"], default);
        await _appSettingsService.SetValueAsync("AutoBackup:Type", SelectedAutoBackupType, "Backup", LocalizationService.Instance["SetV.S071"], default);
        ApplyAutoBackupSettings(allowCatchUp);
    }

    [RelayCommand]
    private void BrowseAutoBackupPath()
    {
        var dialog = new FolderBrowserDialog
        {
            Description = LocalizationService.Instance["SetV.S031"],
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        // The current folder is preselected only if it still exists on disk.
        if (!string.IsNullOrEmpty(AutoBackupPath) && Directory.Exists(AutoBackupPath))
            dialog.SelectedPath = AutoBackupPath;

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            AutoBackupPath = dialog.SelectedPath;
    }

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        if (!_licenseManager.IsFeatureAllowed("BackupRestore"))
        {
            StatusMessage = _licenseManager.GetFeatureLockReason("BackupRestore");
            MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Blocks a second manual backup while one is running, because the single _backupCts and
        // the progress subscription belong to the running backup.
        if (IsBackupInProgress)
        {
            StatusMessage = LocalizationService.Instance["SetV.S145"];
            return;
        }

        // A blank path is replaced with the default before saving, so the default is written to
        // settings as well.
        if (string.IsNullOrWhiteSpace(AutoBackupPath))
            AutoBackupPath = GetDefaultAutoBackupPath();

        IsBackupInProgress = true;
        BackupProgress = 0;
        BackupProgressText = LocalizationService.Instance["SetV.S163"];
        StatusMessage = LocalizationService.Instance["SetV.S162"];

        // Create cancellation token source for this backup operation
        _backupCts = new CancellationTokenSource();

        // OnAutoBackupProgress is also subscribed to this event but returns early while
        // IsBackupInProgress is true, so only this handler reports progress during a manual run.
        _backupService.ProgressChanged += OnBackupProgressChanged;
        try
        {
            // Settings are saved so the service backs up with the current choices. allowCatchUp is
            // false so the save does not start a catch-up backup alongside this one.
            await SaveAutoBackupSettingsSilentlyAsync(allowCatchUp: false);
            var result = await _backupService.RunAutoBackupNowAsync(_backupCts.Token);

            // Skipped is checked before Success, so a skipped run shows its own message, or
            // generic text, and no dialog.
            if (result.Skipped)
            {
                StatusMessage = result.ErrorMessage ?? LocalizationService.Instance["SetV.S017"];
            }
            else if (result.Success)
            {
                LastAutoBackupInfo = LocalizationService.Instance.Format("SetI2.T009", DateTime.Now, result.Manifest?.TotalSizeFormatted ?? "N/A");
                StatusMessage = LocalizationService.Instance.Format("SetI.T058", Path.GetFileName(result.FilePath), AutoBackupPath);

                var sizeInfo = result.Manifest?.TotalSizeFormatted ?? "N/A";
                var openFolder = MessageBox.Show(
                    LocalizationService.Instance["SetI2.T007"]
                    + LocalizationService.Instance.Format("SetI.T059", Path.GetFileName(result.FilePath))
                    + LocalizationService.Instance.Format("SetI.T060", Path.GetDirectoryName(result.FilePath))
                    + LocalizationService.Instance.Format("SetI2.T010", sizeInfo)
                    + LocalizationService.Instance["SetI2.T008"],
                    LocalizationService.Instance["SetV.S101"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // The folder opens only if the user answers Yes. It uses the directory part of the
                // produced file path.
                if (openFolder == MessageBoxResult.Yes)
                {
                    OpenFolderInExplorer(Path.GetDirectoryName(result.FilePath)!);
                }
            }
            else
            {
                // Check if cancelled
                if (_backupCts?.IsCancellationRequested == true)
                {
                    // A cancelled backup gets a quiet status message instead of the error dialog.
                    // The finally block still runs after this return.
                    StatusMessage = LocalizationService.Instance["SetV.S173"];
                    return;
                }
                StatusMessage = "❌ " + result.ErrorMessage;
                MessageBox.Show(LocalizationService.Instance.Format("SetI.T061", result.ErrorMessage), LocalizationService.Instance["SetV.S076"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T062", ex.Message);
            MessageBox.Show(LocalizationService.Instance.Format("SetI.T063", ex.Message), LocalizationService.Instance["SetV.S076"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleanup runs on every path: success, skip, failure, cancel or exception. It
            // unsubscribes the handler, resets the progress UI, and disposes and clears the
            // cancellation source.
            _backupService.ProgressChanged -= OnBackupProgressChanged;
            IsBackupInProgress = false;
            BackupProgress = 0;
            BackupProgressText = string.Empty;
            _backupCts?.Dispose();
            _backupCts = null;
        }
    }

    [RelayCommand]
    private void OpenAutoBackupFolder()
    {
        var folderPath = !string.IsNullOrWhiteSpace(AutoBackupPath)
            ? AutoBackupPath
            : GetDefaultAutoBackupPath();

        // Creation errors are ignored on purpose. If the folder still does not exist,
        // OpenFolderInExplorer returns false and the status message reports it.
        if (!Directory.Exists(folderPath))
        {
            try
            {
                Directory.CreateDirectory(folderPath);
            }
            catch { }
        }

        if (!OpenFolderInExplorer(folderPath))
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T064", folderPath);
        }
    }

    /// <summary>
    /// Uses shell execution on a directory path, which opens it in the system file browser. Returns
    /// false for a blank or missing path, or when Process.Start throws.
    /// </summary>
    private static bool OpenFolderInExplorer(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return false;

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ApplyAutoBackupSettings(bool allowCatchUp = true)
    {
        // Compares the stored label with the current localized labels. Any other value, including
        // an empty one or a label saved in another language, falls back to 24 hours. For example,
        // a label equal to SetV.S086 gives 48.
        var intervalHours = SelectedAutoBackupInterval == LocalizationService.Instance["SetV.S087"] ? 6 :
                            SelectedAutoBackupInterval == LocalizationService.Instance["SetV.S084"] ? 12 :
                            SelectedAutoBackupInterval == LocalizationService.Instance["SetV.S086"] ? 48 :
                            SelectedAutoBackupInterval == LocalizationService.Instance["SetV.S088"] ? 168 : 24; // default 24h

        // Same label matching for retention: 3, 10 or 20 on a match, otherwise 5.
        var maxCount = SelectedAutoBackupMaxCount == LocalizationService.Instance["SetV.S003"] ? 3 :
                       SelectedAutoBackupMaxCount == LocalizationService.Instance["SetV.S001"] ? 10 :
                       SelectedAutoBackupMaxCount == LocalizationService.Instance["SetV.S002"] ? 20 : 5; // default 5

        // Only the SetV.S028 label selects a full backup; every other value means database only.
        var backupType = SelectedAutoBackupType == LocalizationService.Instance["SetV.S028"]
            ? BackupType.Full
            : BackupType.DatabaseOnly;

        var backupPath = !string.IsNullOrEmpty(AutoBackupPath)
            ? AutoBackupPath
            : GetDefaultAutoBackupPath();

        // The license is checked again here, so a lapsed license configures the service as
        // disabled even if the stored flag is true.
        var settings = new AutoBackupSettings
        {
            Enabled = IsAutoBackupEnabled && _licenseManager.IsFeatureAllowed("BackupRestore"),
            IntervalHours = intervalHours,
            MaxBackupCount = maxCount,
            BackupPath = backupPath,
            BackupType = backupType
        };

        // The storage root falls back to AppPaths.DataRoot when no default storage path is set.
        _backupService.ConfigureAutoBackup(settings, _databasePath, !string.IsNullOrWhiteSpace(DefaultStoragePath) ? DefaultStoragePath : AppPaths.DataRoot);
        // Removing each handler before adding it keeps a single subscription, even though this
        // method runs after every save.
        _backupService.AutoBackupCompleted -= OnAutoBackupCompleted;
        _backupService.AutoBackupCompleted += OnAutoBackupCompleted;
        _backupService.ProgressChanged -= OnAutoBackupProgress;
        _backupService.ProgressChanged += OnAutoBackupProgress;

        if (settings.Enabled && allowCatchUp)
        {
            // Started without awaiting; RunAutoBackupCatchUpAsync catches its own exceptions and
            // reports them in StatusMessage.
            _ = RunAutoBackupCatchUpAsync(settings.IntervalHours);
        }
    }

    private async Task RunAutoBackupCatchUpAsync(int intervalHours)
    {
        try
        {
            // The value is parsed with RoundtripKind, so the "O" text written by
            // PersistLastAutoBackupTimeAsync keeps its UTC kind. A missing or unparsable value
            // becomes null.
            var lastRunRaw = await _appSettingsService.GetValueAsync("AutoBackup:LastRunUtc", default);
            DateTime? lastRunUtc = DateTime.TryParse(
                lastRunRaw,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsedLastRunUtc)
                ? parsedLastRunUtc
                : null;

            // With no stored timestamp, the write time of the newest backup file in AutoBackupPath
            // is used instead.
            if (!lastRunUtc.HasValue)
            {
                var latestBackup = BackupService.GetLatestAutoBackup(AutoBackupPath);
                if (latestBackup != null)
                    lastRunUtc = latestBackup.LastWriteTimeUtc;
            }

            // With a 24-hour interval, a last run 20 hours ago returns here and a run 30 hours ago
            // continues to a backup. If no last run is known at all, a backup always runs.
            if (lastRunUtc.HasValue && (DateTime.UtcNow - lastRunUtc.Value).TotalHours < intervalHours)
                return;

            // Runs without a cancellation token, so the manual cancel source does not affect this
            // run.
            var result = await _backupService.RunAutoBackupNowAsync();
            if (result.Skipped)
                return;
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T065", ex.Message);
        }
    }

    private void OnAutoBackupProgress(object? sender, BackupProgress progress)
    {
        // Progress events are ignored during a manual backup, which has its own handler.
        if (IsBackupInProgress)
            return;

        // Dispatcher.Invoke applies the update on the UI thread and blocks the caller until it is
        // done. Without a current Application, nothing is updated.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            BackupProgressText = progress.Stage;
            StatusMessage = progress.Stage;
        });
    }

    private void OnAutoBackupCompleted(object? sender, BackupResult result)
    {
        // Updates the UI on the dispatcher and then records the run time. Failed runs leave the
        // stored time unchanged, so the catch-up check will try again.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            if (result.Success)
            {
                LastAutoBackupInfo = LocalizationService.Instance.Format("SetI2.T009", DateTime.Now, result.Manifest?.TotalSizeFormatted ?? "N/A");
                StatusMessage = LocalizationService.Instance.Format("SetI.T066", Path.GetFileName(result.FilePath), Path.GetDirectoryName(result.FilePath));
            }
            else
            {
                LastAutoBackupInfo = LocalizationService.Instance.Format("SetI.T067", DateTime.Now);
                StatusMessage = LocalizationService.Instance.Format("SetI.T068", result.ErrorMessage);
            }
        });

        // Not awaited, so the event handler returns as soon as the UI is updated.
        _ = PersistLastAutoBackupTimeAsync(result.Success);
    }

    private async Task PersistLastAutoBackupTimeAsync(bool success)
    {
        if (!success)
            return;

        try
        {
            // Stored in "O" round-trip format so RunAutoBackupCatchUpAsync can parse it back as
            // UTC. A failed write is ignored and only means the next catch-up check falls back to
            // file times.
            await _appSettingsService.SetValueAsync(
                "AutoBackup:LastRunUtc",
                DateTime.UtcNow.ToString("O"),
                "Backup",
                LocalizationService.Instance["SetV.S113"],
                default);
        }
        catch
        {
            // non-fatal
        }
    }

    private void UpdateLastAutoBackupInfo()
    {
        // Reads the newest file in the configured or default backup folder and shows its local
        // time, size and full path.
        var backupPath = !string.IsNullOrWhiteSpace(AutoBackupPath)
            ? AutoBackupPath
            : GetDefaultAutoBackupPath();

        var latest = BackupService.GetLatestAutoBackup(backupPath);
        if (latest != null)
        {
            var sizeBytes = latest.Length;
            // Sizes under 1 MiB are shown in KB, otherwise in MB, with one decimal. For example,
            // 524288 bytes gives "512.0 KB" and 3145728 bytes gives "3.0 MB".
            var sizeStr = sizeBytes < 1024 * 1024
                ? $"{sizeBytes / 1024.0:F1} KB"
                : $"{sizeBytes / (1024.0 * 1024.0):F1} MB";
            LastAutoBackupInfo = LocalizationService.Instance.Format("SetI.T069", latest.LastWriteTime, sizeStr, latest.FullName);
        }
        else
        {
            LastAutoBackupInfo = LocalizationService.Instance["SetV.S021"];
        }
    }

    private static string GetDefaultAutoBackupPath() => AppPaths.AutoBackupRoot;

    private async Task SaveOperationModeAsync(string value)
    {
        // Only the SetV.S118 label maps to Centralized; any other value is stored as Standalone.
        var modeValue = value == LocalizationService.Instance["SetV.S118"] ? "Centralized" : "Standalone";
        await _appSettingsService.SetValueAsync("OperationMode", modeValue, "Network", "Application Operation Mode", default);
        StatusMessage = LocalizationService.Instance.Format("SetI.T070", value);
    }

    [RelayCommand]
    private async Task SaveSyncSettingsAsync()
    {
        // Values are saved first and then copied into the live sync options, so the connectivity
        // check that follows uses the new server, key and name.
        await _appSettingsService.SetValueAsync("ServerUrl", ServerUrl, "Network", "Central Server URL", default);
        await _appSettingsService.SetValueAsync("ApiKey", ApiKey, "Network", "Workstation API Key", default);
        await _appSettingsService.SetValueAsync("WorkstationName", WorkstationName, "Network", "Workstation Display Name", default);

        _syncService.Options.ServerUrl = ServerUrl;
        _syncService.Options.ApiKey = ApiKey;
        _syncService.Options.WorkstationName = WorkstationName;

        StatusMessage = LocalizationService.Instance["SetV.S180"];
        await CheckServerConnectionInternalAsync();
    }

    [RelayCommand]
    private async Task TestServerConnectionAsync()
    {
        StatusMessage = LocalizationService.Instance["SetV.S153"];
        await CheckServerConnectionInternalAsync();
    }

    private async Task CheckServerConnectionInternalAsync()
    {
        try
        {
            // Sets the badge to a green or red hex color string. An exception gets its own status
            // text apart from a plain failed check.
            var ok = await _syncService.CheckConnectivityAsync();
            if (ok)
            {
                ServerConnectionStatusText = LocalizationService.Instance["SetV.S177"];
                ServerConnectionBadgeBrush = "#10B981";
                StatusMessage = LocalizationService.Instance["SetV.S068"];
            }
            else
            {
                ServerConnectionStatusText = LocalizationService.Instance["SetV.S064"];
                ServerConnectionBadgeBrush = "#EF4444";
                StatusMessage = LocalizationService.Instance["SetV.S062"];
            }
        }
        catch (Exception ex)
        {
            ServerConnectionStatusText = LocalizationService.Instance["SetV.S075"];
            ServerConnectionBadgeBrush = "#EF4444";
            StatusMessage = LocalizationService.Instance.Format("SetI.T071", ex.Message);
        }
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // Manual sync is only offered in centralized mode.
        if (!IsCentralizedMode)
        {
            StatusMessage = LocalizationService.Instance["SetV.S027"];
            return;
        }

        StatusMessage = LocalizationService.Instance["SetV.S166"];
        IsSyncing = true;
        try
        {
            var result = await _syncService.SyncNowAsync();
            if (result.Success)
            {
                StatusMessage = LocalizationService.Instance.Format("SetI.T072", result.ProcessedCount);
            }
            else
            {
                StatusMessage = LocalizationService.Instance.Format("SetI.T073", result.ErrorMessage);
            }
            // The pending count is refreshed after both a successful and a failed result, but not
            // when the call throws.
            PendingSyncCount = _syncService.PendingSyncCount;
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T074", ex.Message);
        }
        finally
        {
            // IsSyncing is cleared even on an exception, so the sync state never stays stuck.
            IsSyncing = false;
        }
    }

    /// <summary>
    /// Mirrors status pushed by the sync service. Reachability here uses its own status labels,
    /// separate from the ones set by the explicit check.
    /// </summary>
    private void OnSyncStatusChanged(object? sender, SyncStatusChangedEventArgs e)
    {
        PendingSyncCount = e.PendingCount;
        IsSyncing = e.IsSyncing;
        if (e.IsServerReachable)
        {
            ServerConnectionStatusText = LocalizationService.Instance["SetV.S176"];
            ServerConnectionBadgeBrush = "#10B981";
        }
        else
        {
            ServerConnectionStatusText = LocalizationService.Instance["SetV.S083"];
            ServerConnectionBadgeBrush = "#EF4444";
        }
    }

    /// <summary>
    /// CommunityToolkit's [ObservableProperty] generates a public notifying property from each
    /// field, for example LicenseServerUrl from _licenseServerUrl.
    /// </summary>
    [ObservableProperty] private string _licenseServerUrl = string.Empty;

    /// <summary>
    /// Starts as a fixed version string and keeps it until other code assigns a value.
    /// </summary>
    [ObservableProperty] private string _currentAppVersion = "2.0.0.0";
    [ObservableProperty] private string _pendingReleaseVersion = string.Empty;
    [ObservableProperty] private string _pendingReleaseNotesText = string.Empty;
    [ObservableProperty] private string _updateStatusDescription = string.Empty;
    [ObservableProperty] private string _availableVersion = string.Empty;
}
