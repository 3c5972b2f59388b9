/*
 * Handles the settings screen's license, update and backup commands. License commands follow one
 * pattern: show a pending status, call _licenseManager, reload with LoadLicenseInfo, then show the
 * manager's message. An update check stores _latestVelopackUpdate and _primaryUpdateDownloadUrl
 * through ApplyUpdateCheckResult, and DownloadAndApplyUpdateAsync later reads those two fields to
 * choose how to deliver the update. Backup and restore share IsBackupInProgress and the
 * BackupProgress fields, and each subscribes to _backupService.ProgressChanged only while it runs.
 * Backup alone owns _backupCts, which CancelBackup signals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.License;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;

namespace RenreLin.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {

        /// <summary>
        /// Requests a trial with a fixed argument of 7 from the server at LicenseServerUrl.
        /// LoadLicenseInfo runs before the final status on both success and failure, so the shown
        /// license fields match the manager's state. The returned message is shown unchanged,
        /// flagged as an error exactly when success is false.
        /// </summary>
        [RelayCommand]
        private async Task ActivateTrialAsync()
        {
            SetLicenseActionStatus(LocalizationService.Instance["SetV.S157"], isError: false, isPending: true);
            var (success, message) = await _licenseManager.ActivateTrialAsync(7, LicenseServerUrl);
            LoadLicenseInfo();
            SetLicenseActionStatus(message, isError: !success, isPending: false);
        }

        /// <summary>
        /// Deactivates the local license after a Yes/No warning, and any answer other than Yes
        /// changes nothing. No pending status is shown, and the result of DeactivateLicenseAsync is
        /// not read, so the closing status text is fixed.
        /// </summary>
        [RelayCommand]
        private async Task DeactivateLicenseAsync()
        {
            var result = System.Windows.MessageBox.Show(
                LocalizationService.Instance["SetV.S011"],
                LocalizationService.Instance["SetV.S140"],
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                await _licenseManager.DeactivateLicenseAsync();
                LoadLicenseInfo();
                SetLicenseActionStatus(LocalizationService.Instance["SetV.S170"], isError: false, isPending: false);
            }
        }

        /// <summary>
        /// Saves the current URL under the "LicenseServerUrl" key in the "Platform" group. The
        /// other commands read the LicenseServerUrl property directly, so they already use an
        /// edited URL before it is saved.
        /// </summary>
        [RelayCommand]
        private async Task SaveLicenseServerUrlAsync()
        {
            await _appSettingsService.SetValueAsync("LicenseServerUrl", LicenseServerUrl, "Platform", "Vendor Platform Central Server URL");
            SetLicenseActionStatus(LocalizationService.Instance["SetV.S179"], isError: false, isPending: false);
        }

        /// <summary>
        /// Chooses the scanner serial to bind, in this order: manual input, the active device's
        /// serial if it validates, a connected scanner matching SelectedScanner, any connected
        /// scanner with a valid serial, and finally the first serial from the USB detector, which
        /// may be null. The model comes from the active device, is replaced by a matched scanner's
        /// name, or falls back to the first scanner whose name lacks "Virtual".
        /// </summary>
        private async Task<(string? ScannerSerial, string? DetectedModel)> ResolveEffectiveScannerHardwareAsync()
        {
            // Input that is only whitespace becomes null, so it falls through to detection instead
            // of being sent as an empty serial.
            var manualSerial = !string.IsNullOrWhiteSpace(ScannerSerialInput) ? ScannerSerialInput.Trim() : null;
            var detectedModel = _scannerService?.ActiveDevice?.Info.Name;

            // A manual serial is returned without validation, e.g. " AB12 " becomes "AB12". It is
            // paired with the active device's name, which is null when no device is active.
            if (!string.IsNullOrWhiteSpace(manualSerial))
            {
                return (manualSerial, detectedModel);
            }

            var activeSerial = _scannerService?.ActiveDevice?.Info.SerialNumber?.Trim();
            // The serial is validated in its normalized form but returned only trimmed, not
            // normalized.
            if (!string.IsNullOrWhiteSpace(activeSerial) && ScannerHardwareDetector.IsValidHardwareSerial(ScannerSerialNormalizer.Normalize(activeSerial)))
            {
                // The ! operators hold here, because a non-empty activeSerial could only come from
                // a non-null service and active device.
                return (activeSerial, _scannerService!.ActiveDevice!.Info.Name);
            }

            // Errors while listing scanners are caught inside, so the method still reaches the USB
            // probe below with whatever detectedModel holds at that point.
            if (_scannerService != null)
            {
                try
                {
                    var connectedScanners = await _scannerService.GetAllScannersAsync();
                    // This first pass also requires a non-blank SelectedScanner that equals the
                    // scanner's DisplayLabel or Name, ignoring case. When nothing is selected,
                    // this pass finds nothing and the fallback below decides.
                    var matchedScanner = connectedScanners.FirstOrDefault(s =>
                        !string.IsNullOrWhiteSpace(s.SerialNumber) &&
                        ScannerHardwareDetector.IsValidHardwareSerial(ScannerSerialNormalizer.Normalize(s.SerialNumber)) &&
                        (!string.IsNullOrWhiteSpace(SelectedScanner) &&
                         (string.Equals(s.DisplayLabel, SelectedScanner, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(s.Name, SelectedScanner, StringComparison.OrdinalIgnoreCase))));

                    if (matchedScanner == null)
                    {
                        // Fallback: the first connected scanner with a valid serial, whatever is
                        // selected.
                        matchedScanner = connectedScanners.FirstOrDefault(s =>
                            !string.IsNullOrWhiteSpace(s.SerialNumber) &&
                            ScannerHardwareDetector.IsValidHardwareSerial(ScannerSerialNormalizer.Normalize(s.SerialNumber)));
                    }

                    if (matchedScanner != null && !string.IsNullOrWhiteSpace(matchedScanner.SerialNumber))
                    {
                        // A matched scanner supplies its own name as the model, replacing the
                        // active device's name.
                        return (matchedScanner.SerialNumber.Trim(), matchedScanner.Name);
                    }

                    // Runs only when no model is known yet. Names containing "Virtual" in any
                    // letter case are skipped.
                    if (string.IsNullOrWhiteSpace(detectedModel))
                    {
                        detectedModel = connectedScanners.FirstOrDefault(s => !s.Name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))?.Name;
                    }
                }
                catch
                {
                }
            }

            // Last resort. When the detector finds nothing, the serial is null and the caller
            // passes null on to the server.
            var hardwareSerial = ScannerHardwareDetector.GetConnectedUsbScannerSerials().FirstOrDefault();
            return (hardwareSerial, detectedModel);
        }

        /// <summary>
        /// Refuses when already licensed or when the key is blank. A key beginning with "VHSLIC:"
        /// or "v1." (any case), or with "{", is passed whole to ActivateFromStringAsync without any
        /// hardware lookup. Any other text is sent to the server as a product key, together with
        /// the resolved scanner serial and model.
        /// </summary>
        [RelayCommand]
        private async Task ActivateOnlineAsync()
        {
            if (IsLicensed)
            {
                SetLicenseActionStatus(LocalizationService.Instance["SetV.S080"], isError: true, isPending: false);
                return;
            }
            if (string.IsNullOrWhiteSpace(ProductKey))
            {
                SetLicenseActionStatus(LocalizationService.Instance["SetV.S135"], isError: true, isPending: false);
                return;
            }

            // The trimmed key is used both for the format check and for the call. ProductKey
            // itself is cleared only on success, so a rejected key stays in the box for
            // correction.
            var trimmedKey = ProductKey.Trim();

            // The first two prefixes ignore case; the brace is matched exactly.
            if (trimmedKey.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase) ||
                trimmedKey.StartsWith("v1.", StringComparison.OrdinalIgnoreCase) ||
                trimmedKey.StartsWith("{", StringComparison.Ordinal))
            {
                SetLicenseActionStatus(LocalizationService.Instance["SetV.S156"], isError: false, isPending: true);
                var (success, message) = await _licenseManager.ActivateFromStringAsync(trimmedKey);
                LoadLicenseInfo();
                SetLicenseActionStatus(message, isError: !success, isPending: false);
                if (success) ProductKey = string.Empty;
                return;
            }

            SetLicenseActionStatus(LocalizationService.Instance["SetV.S158"], isError: false, isPending: true);
            
            // Hardware is resolved only on this server path, and it may list all connected
            // scanners before returning.
            var effectiveHardware = await ResolveEffectiveScannerHardwareAsync();
            var scannerSerial = effectiveHardware.ScannerSerial;
            var machineModel = effectiveHardware.DetectedModel;

            var (successFlag, msg) = await _licenseManager.ActivateOnlineAsync(LicenseServerUrl, trimmedKey, scannerSerial, machineModel);
            LoadLicenseInfo();
            SetLicenseActionStatus(msg, isError: !successFlag, isPending: false);
            if (successFlag) ProductKey = string.Empty;
        }

        /// <summary>
        /// Re-sends the current license to the server. A license that is not scanner-bundled
        /// refreshes with a null serial. For a bundled license, the stored serial is kept only
        /// while that scanner is connected; otherwise a serial is resolved again. Example: stored
        /// serial X is disconnected and the user typed Y into ScannerSerialInput, so Y is sent.
        /// </summary>
        [RelayCommand]
        private async Task RefreshOnlineLicenseAsync()
        {
            SetLicenseActionStatus(LocalizationService.Instance["SetV.S167"], isError: false, isPending: true);
            // The local license is read before any await, so the bundling decision uses its state
            // at the moment the command starts.
            var info = _licenseManager.ValidateCurrentLicense();
            string? scannerSerial = null;

            if (info.IsScannerBundled)
            {
                if (!string.IsNullOrWhiteSpace(info.ScannerSerial))
                {
                    if (RenreLin.License.ScannerHardwareDetector.IsScannerConnected(info.ScannerSerial))
                    {
                        scannerSerial = info.ScannerSerial;
                    }
                    else
                    {
                        scannerSerial = (await ResolveEffectiveScannerHardwareAsync()).ScannerSerial;
                    }
                }
                else
                {
                    scannerSerial = (await ResolveEffectiveScannerHardwareAsync()).ScannerSerial;
                }
            }
            else
            {
                // Unbundled licenses never send a serial, even when a scanner is attached.
                scannerSerial = null;
            }

            var (success, message) = await _licenseManager.RefreshOnlineAsync(LicenseServerUrl, scannerSerial);
            LoadLicenseInfo();
            SetLicenseActionStatus(message, isError: !success, isPending: false);
        }

        /// <summary>
        /// Online counterpart of DeactivateLicenseAsync. After a Yes, it shows a pending status,
        /// then shows the server's own message and error flag instead of fixed text.
        /// </summary>
        [RelayCommand]
        private async Task DeactivateOnlineLicenseAsync()
        {
            var result = System.Windows.MessageBox.Show(
                LocalizationService.Instance["SetV.S012"],
                LocalizationService.Instance["SetV.S141"],
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            SetLicenseActionStatus(LocalizationService.Instance["SetV.S146"], isError: false, isPending: true);
            var (success, message) = await _licenseManager.DeactivateOnlineAsync(LicenseServerUrl);
            LoadLicenseInfo();
            SetLicenseActionStatus(message, isError: !success, isPending: false);
        }

        /// <summary>
        /// Background check that ends at once while a manual check is running. It reads
        /// IsCheckingForUpdates but never sets it. A reported error or any exception leaves the
        /// update state untouched. Passing updateGlobalStatus false means StatusMessage changes
        /// only for an available update while the update category is showing.
        /// </summary>
        public async Task CheckForUpdatesSilentlyAsync()
        {
            if (IsCheckingForUpdates) return;
            try
            {
                var checkResult = await _updateService.CheckForUpdatesAsync(LicenseServerUrl, _releaseChannel);
                // CurrentAppVersion is refreshed before the error test, so it updates even when
                // the check reports an error.
                CurrentAppVersion = UpdateService.GetCurrentAppVersion();
                if (!string.IsNullOrEmpty(checkResult.ErrorMessage)) return;
                ApplyUpdateCheckResult(checkResult, updateGlobalStatus: false);
            }
            catch { }
        }

        /// <summary>
        /// Puts the view into exactly one of three states: update available, pending release, or up
        /// to date. Each branch sets IsUpdateAvailable, HasPendingRelease and CanDownloadUpdate, so
        /// the flags from an earlier check never mix with the new one. The final notification
        /// refreshes the properties derived from these flags.
        /// </summary>
        private void ApplyUpdateCheckResult(AppUpdateCheckResult checkResult, bool updateGlobalStatus)
        {
            HasCheckedForUpdates = true;
            if (checkResult.IsUpdateAvailable)
            {
                IsUpdateAvailable = true;
                HasPendingRelease = false;
                // These fallbacks cover a server answer without a version or release notes.
                AvailableVersion = checkResult.LatestVersion ?? LocalizationService.Instance["SetV.S089"];
                IsMandatoryUpdate = checkResult.IsMandatory;
                ReleaseNotesText = checkResult.ReleaseNotes ?? LocalizationService.Instance["SetV.S061"];
                _latestVelopackUpdate = checkResult.VelopackUpdateInfo;
                _primaryUpdateDownloadUrl = checkResult.PrimaryDownloadUrl;
                // Download is offered when any delivery route exists. Example: no Velopack info
                // but a primary URL present gives true, and DownloadAndApplyUpdateAsync will then
                // open that URL.
                CanDownloadUpdate = checkResult.HasBinaryPackage || _latestVelopackUpdate != null || !string.IsNullOrWhiteSpace(_primaryUpdateDownloadUrl);
                // The text is chosen by IsEnglish between two literals instead of through a
                // localization key.
                UpdateStatusDescription = LocalizationService.Instance.IsEnglish ? "A new update is ready to download and install." : "Đã có bản cập nhật mới sẵn sàng tải về và cài đặt.";

                // Only this branch also writes StatusMessage during a silent check, and only when
                // the update category is showing.
                if (updateGlobalStatus || IsUpdateCategory)
                {
                    StatusMessage = UpdateStatusDescription;
                }
            }
            else if (checkResult.HasPendingRelease)
            {
                IsUpdateAvailable = false;
                HasPendingRelease = true;
                CanDownloadUpdate = false;
                // Clearing the URL keeps a link from an earlier check from being opened once no
                // update is offered.
                _primaryUpdateDownloadUrl = null;
                // An empty version becomes part of the formatted pending-release description.
                PendingReleaseVersion = checkResult.LatestVersion ?? "";
                PendingReleaseNotesText = checkResult.ReleaseNotes ?? LocalizationService.Instance["SetV.S014"];
                UpdateStatusDescription = LocalizationService.Instance.Format("SetI.T036", PendingReleaseVersion);

                if (updateGlobalStatus)
                {
                    StatusMessage = UpdateStatusDescription;
                }
            }
            else
            {
                IsUpdateAvailable = false;
                HasPendingRelease = false;
                CanDownloadUpdate = false;
                _primaryUpdateDownloadUrl = null;
                // Uses CurrentAppVersion, which both callers set just before calling this method.
                UpdateStatusDescription = LocalizationService.Instance.Format("SetI.T037", CurrentAppVersion);

                if (updateGlobalStatus)
                {
                    StatusMessage = UpdateStatusDescription;
                }
            }
            NotifyUpdateUxPropertiesChanged();
        }

        /// <summary>
        /// Manual check. The busy flag is set and announced before the await, so the UI shows
        /// progress and the silent check stays idle. A reported error puts the formatted message
        /// into both status texts and disables download. Otherwise the result is applied with the
        /// global status. Exceptions are not caught here, but finally still clears the busy flag.
        /// </summary>
        [RelayCommand]
        private async Task CheckForUpdatesAsync()
        {
            IsCheckingForUpdates = true;
            NotifyUpdateUxPropertiesChanged();
            UpdateStatusDescription = LocalizationService.Instance["SetV.S154"];
            StatusMessage = LocalizationService.Instance["SetV.S149"];
            try
            {
                var checkResult = await _updateService.CheckForUpdatesAsync(LicenseServerUrl, _releaseChannel);
                CurrentAppVersion = UpdateService.GetCurrentAppVersion();

                if (!string.IsNullOrEmpty(checkResult.ErrorMessage))
                {
                    UpdateStatusDescription = LocalizationService.Instance.Format("SetI.T035", checkResult.ErrorMessage);
                    StatusMessage = UpdateStatusDescription;
                    // This error path resets only these two flags. HasPendingRelease and the
                    // stored update data remain from earlier.
                    IsUpdateAvailable = false;
                    CanDownloadUpdate = false;
                    NotifyUpdateUxPropertiesChanged();
                    return;
                }

                ApplyUpdateCheckResult(checkResult, updateGlobalStatus: true);
            }
            finally
            {
                IsCheckingForUpdates = false;
                NotifyUpdateUxPropertiesChanged();
            }
        }

        /// <summary>
        /// Without Velopack info, opens _primaryUpdateDownloadUrl through the shell. If there is no
        /// URL, or starting it throws, an information box shows the version and server URL instead.
        /// With Velopack info, downloads the update and asks before ApplyAndRestart. On No, nothing
        /// more happens here.
        /// </summary>
        [RelayCommand]
        private async Task DownloadAndApplyUpdateAsync()
        {
            if (_latestVelopackUpdate == null)
            {
                if (!string.IsNullOrWhiteSpace(_primaryUpdateDownloadUrl))
                {
                    try
                    {
                        // UseShellExecute is needed so a URL is handed to the shell's default
                        // handler instead of being started as an executable path.
                        Process.Start(new ProcessStartInfo { FileName = _primaryUpdateDownloadUrl, UseShellExecute = true });
                        return;
                    }
                    catch {}
                }
                // Reached when no URL exists or when Process.Start threw.
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("SetI.T038", AvailableVersion, LicenseServerUrl),
                    LocalizationService.Instance["SetV.S108"],
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            IsDownloadingUpdate = true;
            // Progress is reset here, and this method does not advance it itself.
            UpdateDownloadProgress = 0;
            UpdateStatusDescription = LocalizationService.Instance["SetV.S164"];
            try
            {
                var success = await _updateService.DownloadUpdatesAsync(_latestVelopackUpdate, LicenseServerUrl, _releaseChannel);
                if (success)
                {
                    var confirm = System.Windows.MessageBox.Show(
                        LocalizationService.Instance.Format("SetI.T039", AvailableVersion),
                        LocalizationService.Instance["SetV.S039"],
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);

                    if (confirm == System.Windows.MessageBoxResult.Yes)
                    {
                        _updateService.ApplyAndRestart(_latestVelopackUpdate, LicenseServerUrl, _releaseChannel);
                    }
                }
                else
                {
                    // On failure only StatusMessage changes; UpdateStatusDescription keeps the
                    // downloading text set above.
                    StatusMessage = LocalizationService.Instance["SetV.S063"];
                }
            }
            finally
            {
                // The downloading flag clears even when the download throws, and the exception
                // still propagates.
                IsDownloadingUpdate = false;
            }
        }

        // ============================================================
        // Backup & Restore Commands
        // ============================================================

        [RelayCommand]
        private async Task CreateBackupAsync()
        {
            // The license gate comes first: the manager's lock reason goes to the status and to a
            // warning box before any file dialog opens.
            if (!_licenseManager.IsFeatureAllowed("BackupRestore"))
            {
                StatusMessage = _licenseManager.GetFeatureLockReason("BackupRestore");
                System.Windows.MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The type comes from comparing the displayed choice with localized labels. Any value
            // that matches neither label, including null, becomes Full.
            var backupType = SelectedBackupType == LocalizationService.Instance["SetV.S107"]
                ? BackupType.SelectedProjects
                : SelectedBackupType == LocalizationService.Instance["SetV.S028"]
                    ? BackupType.DatabaseOnly
                    : BackupType.Full;

            if (backupType == BackupType.SelectedProjects)
            {
                // Selected-projects mode with nothing ticked stops before the save dialog.
                var selectedCount = BackupProjectList.Count(p => p.IsSelected);
                if (selectedCount == 0)
                {
                    StatusMessage = LocalizationService.Instance["SetV.S131"];
                    return;
                }
            }

            // This tag appears only in the suggested file name, e.g. DatabaseOnly yields a name
            // containing "_DBOnly_" followed by the local time in yyyyMMdd_HHmm form.
            var backupTypeStr = backupType switch
            {
                BackupType.SelectedProjects => "Projects",
                BackupType.DatabaseOnly => "DBOnly",
                _ => "Full"
            };

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "VHDoc Backup (*.vhbackup)|*.vhbackup|Zip Archive (*.zip)|*.zip",
                FileName = $"VHDoc_{backupTypeStr}_{DateTime.Now:yyyyMMdd_HHmm}.vhbackup"
            };

            // Cancelling the dialog returns before any state changes, so there is nothing to
            // reset.
            if (saveDialog.ShowDialog() != true) return;

            IsBackupInProgress = true;
            BackupProgress = 0;
            BackupProgressText = LocalizationService.Instance["SetV.S019"];
            // A new token source serves each run. CancelBackup signals this field, and finally
            // disposes it and nulls it, so a cancel outside a run does nothing.
            _backupCts = new CancellationTokenSource();

            // The handler is attached just before the try so finally always detaches it. Progress
            // events reach OnBackupProgressChanged only during this backup.
            _backupService.ProgressChanged += OnBackupProgressChanged;

            try
            {
                // Project ids are filled only in selected mode; other modes pass an empty list.
                // Example: three of five projects ticked gives those three ids.
                var options = new BackupOptions
                {
                    BackupType = backupType,
                    SelectedProjectIds = backupType == BackupType.SelectedProjects
                        ? BackupProjectList.Where(p => p.IsSelected).Select(p => p.Id).ToList()
                        : new List<Guid>(),
                    IncludeProcessedImages = IncludeProcessedImages,
                    IncludeThumbnails = IncludeThumbnails
                };

                // Load project info for metadata
                List<BackupProjectInfo>? projects = null;
                // A fresh DI scope supplies a short-lived repository and is disposed right after
                // the query. Metadata covers every active project, not only the ticked ones, and
                // the query observes the backup token.
                using (var scope = _scopeFactory.CreateScope())
                {
                    var projectRepo = scope.ServiceProvider.GetRequiredService<IProjectRepository>();
                    var allProjects = await projectRepo.GetActiveProjectsAsync(_backupCts.Token);
                    // A missing Batches collection counts as zero batches.
                    projects = allProjects.Select(p => new BackupProjectInfo
                    {
                        Id = p.Id,
                        Code = p.Code,
                        Name = p.Name,
                        BatchCount = p.Batches?.Count ?? 0,
                        StoragePath = p.StoragePath
                    }).ToList();
                }

                // A blank DefaultStoragePath falls back to AppPaths.DataRoot; restore applies the
                // same rule.
                var defaultStoragePath = !string.IsNullOrWhiteSpace(DefaultStoragePath)
                    ? DefaultStoragePath
                    : RenreLin.Shared.AppPaths.DataRoot;

                var result = await _backupService.CreateBackupAsync(
                    _databasePath,
                    defaultStoragePath,
                    saveDialog.FileName,
                    options,
                    projects,
                    _backupCts.Token);

                if (result.Success)
                {
                    // "N/A" is shown when the result carries no manifest.
                    var sizeText = result.Manifest?.TotalSizeFormatted ?? "N/A";
                    StatusMessage = LocalizationService.Instance.Format("SetI.T040", Path.GetFileName(result.FilePath), sizeText, result.Duration.TotalSeconds);

                    // The success box doubles as a question, and Yes opens the folder containing
                    // the backup.
                    var openFolder = System.Windows.MessageBox.Show(
                        LocalizationService.Instance["SetI2.T007"] +
                        LocalizationService.Instance.Format("SetI.T041", Path.GetFileName(result.FilePath!)) +
                        LocalizationService.Instance.Format("SetI.T042", Path.GetDirectoryName(result.FilePath)!) +
                        LocalizationService.Instance.Format("SetI.T043", sizeText) +
                        LocalizationService.Instance.Format("SetI.T044", result.Duration.TotalSeconds) +
                        LocalizationService.Instance["SetI2.T008"],
                        LocalizationService.Instance["SetV.S101"], System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);

                    if (openFolder == System.Windows.MessageBoxResult.Yes)
                    {
                        OpenFolderInExplorer(Path.GetDirectoryName(result.FilePath)!);
                    }
                }
                else
                {
                    // Nếu người dùng bấm Hủy → thông báo nhẹ, không phải lỗi
                    if (_backupCts?.IsCancellationRequested == true)
                    {
                        StatusMessage = LocalizationService.Instance["SetV.S173"];
                        // This return still passes through finally, which detaches the handler and
                        // resets progress.
                        return;
                    }

                    // A failed result, as opposed to an exception, shows the service's
                    // ErrorMessage in both the status and an error box.
                    StatusMessage = $"❌ {result.ErrorMessage}";
                    System.Windows.MessageBox.Show(
                        LocalizationService.Instance.Format("SetI.T045", result.ErrorMessage),
                        LocalizationService.Instance["SetV.S076"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Every exception lands here, including a cancellation that surfaces as an
                // exception instead of a failed result, and is shown as an error.
                StatusMessage = LocalizationService.Instance.Format("SetI.T046", ex.Message);
                System.Windows.MessageBox.Show(LocalizationService.Instance.Format("SetI.T047", ex.Message),
                    LocalizationService.Instance["SetV.S076"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Restores the idle state on every exit path and releases the token source.
                _backupService.ProgressChanged -= OnBackupProgressChanged;
                IsBackupInProgress = false;
                BackupProgress = 0;
                BackupProgressText = string.Empty;
                _backupCts?.Dispose();
                _backupCts = null;
            }
        }

        [RelayCommand]
        private void CancelBackup()
        {
            // Only signals the token, and CreateBackupAsync decides how the run ends. With no
            // backup running the field is null, and only the status text changes.
            _backupCts?.Cancel();
            StatusMessage = LocalizationService.Instance["SetV.S147"];
        }

        [RelayCommand]
        private async Task RestoreBackupAsync()
        {
            // Restore: the same license gate, then pick a .vhbackup or .zip file, validate it,
            // show its manifest for confirmation, restore into the database folder and storage
            // root, and reload license info.
            if (!_licenseManager.IsFeatureAllowed("BackupRestore"))
            {
                StatusMessage = _licenseManager.GetFeatureLockReason("BackupRestore");
                System.Windows.MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S056"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "VHDoc Backup (*.vhbackup;*.zip)|*.vhbackup;*.zip"
            };

            if (openDialog.ShowDialog() != true) return;

            StatusMessage = LocalizationService.Instance["SetV.S150"];
            // Validation runs before anything is shown, and an invalid file stops here without
            // touching existing data.
            var isValid = await _backupService.ValidateBackupAsync(openDialog.FileName);
            if (!isValid)
            {
                StatusMessage = LocalizationService.Instance["SetV.S195"];
                System.Windows.MessageBox.Show(LocalizationService.Instance["SetV.S046"],
                    LocalizationService.Instance["SetV.S074"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            var manifest = await _backupService.ReadManifestAsync(openDialog.FileName);
            var manifestInfo = LocalizationService.Instance["set2.X05"];
            if (manifest != null)
            {
                // Only a time marked as UTC is converted; any other kind is shown as stored.
                var localDate = manifest.CreatedAt.Kind == DateTimeKind.Utc ? manifest.CreatedAt.ToLocalTime() : manifest.CreatedAt;
                manifestInfo += LocalizationService.Instance.Format("SetI.T048", localDate);
                manifestInfo += LocalizationService.Instance.Format("SetI.T049", manifest.MachineName);
                manifestInfo += LocalizationService.Instance.Format("SetI.T050", manifest.BackupType);
                manifestInfo += LocalizationService.Instance.Format("SetI.T051", manifest.Projects.Count);
                manifestInfo += LocalizationService.Instance.Format("SetI.T052", manifest.TotalSizeFormatted);
            }
            else
            {
                // A missing manifest does not block the restore; the user only sees other text
                // before confirming.
                manifestInfo += LocalizationService.Instance["set2.X01"];
            }
            manifestInfo += LocalizationService.Instance["set2.X17"];

            var confirm = System.Windows.MessageBox.Show(manifestInfo, LocalizationService.Instance["SetV.S142"], System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // No token source is created, so CancelBackup cannot stop a restore.
            IsBackupInProgress = true;
            BackupProgress = 0;
            BackupProgressText = LocalizationService.Instance["SetV.S148"];
            _backupService.ProgressChanged += OnRestoreProgressChanged;

            try
            {
                // The database is restored into the folder that holds _databasePath.
                var targetDbDir = Path.GetDirectoryName(_databasePath)!;
                var defaultStoragePath = !string.IsNullOrWhiteSpace(DefaultStoragePath)
                    ? DefaultStoragePath
                    : RenreLin.Shared.AppPaths.DataRoot;

                await _backupService.RestoreBackupAsync(openDialog.FileName, targetDbDir, defaultStoragePath);

                // License info is re-read once the files are in place, so the license fields
                // reflect the restored state.
                LoadLicenseInfo();

                StatusMessage = LocalizationService.Instance["SetV.S193"];
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance["set2.X07"],
                    LocalizationService.Instance["SetV.S060"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Instance.Format("SetI.T053", ex.Message);
                // The error box adds extra localized text after the formatted exception message.
                System.Windows.MessageBox.Show(LocalizationService.Instance.Format("SetI.T054", ex.Message) + LocalizationService.Instance["SetV.S044"],
                    LocalizationService.Instance["SetV.S074"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Detaches the restore handler and resets shared progress state on success and
                // failure alike.
                _backupService.ProgressChanged -= OnRestoreProgressChanged;
                IsBackupInProgress = false;
                BackupProgress = 0;
                BackupProgressText = string.Empty;
            }
        }

        /// <summary>
        /// Replaces BackupProjectList with a new collection of every active project, all ticked by
        /// default. On failure the old list stays and the error appears in StatusMessage.
        /// </summary>
        private async Task LoadBackupProjectListAsync()
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var projectRepo = scope.ServiceProvider.GetRequiredService<IProjectRepository>();
                var projects = await projectRepo.GetActiveProjectsAsync();
                BackupProjectList = new System.Collections.ObjectModel.ObservableCollection<BackupProjectItem>(
                    projects.Select(p => new BackupProjectItem
                    {
                        Id = p.Id,
                        Code = p.Code,
                        Name = p.Name,
                        IsSelected = true
                    }));
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Instance.Format("SetI.T055", ex.Message);
            }
        }



        /// <summary>
        /// Reads five AutoBackup keys. Interval, MaxCount and Type are taken only when they match
        /// an entry of their option lists exactly; otherwise the current selection stays. The path
        /// falls back to GetDefaultAutoBackupPath. An exception stops loading partway, and the
        /// values already read are kept.
        /// </summary>
        private async Task LoadAutoBackupSettingsAsync()
        {
            try
            {
                var enabled = await _appSettingsService.GetValueAsync("AutoBackup:Enabled");
                // A missing or unparsable value yields false. For example "True" or "true" enables
                // it, while "yes" does not.
                IsAutoBackupEnabled = bool.TryParse(enabled, out var e) && e;

                var interval = await _appSettingsService.GetValueAsync("AutoBackup:Interval");
                if (!string.IsNullOrEmpty(interval) && AutoBackupIntervals.Contains(interval))
                {
                    SelectedAutoBackupInterval = interval;
                }

                var maxCount = await _appSettingsService.GetValueAsync("AutoBackup:MaxCount");
                if (!string.IsNullOrEmpty(maxCount) && AutoBackupMaxCounts.Contains(maxCount))
                {
                    SelectedAutoBackupMaxCount = maxCount;
                }

                var savedPath = await _appSettingsService.GetValueAsync("AutoBackup:Path");
                AutoBackupPath = !string.IsNullOrEmpty(savedPath) ? savedPath : GetDefaultAutoBackupPath();

                var savedType = await _appSettingsService.GetValueAsync("AutoBackup:Type");
                if (!string.IsNullOrEmpty(savedType) && AutoBackupTypes.Contains(savedType))
                {
                    SelectedAutoBackupType = savedType;
                }

                // Last-backup info is refreshed whether or not auto backup is enabled.
                UpdateLastAutoBackupInfo();

                if (IsAutoBackupEnabled)
                {
                    // Settings are applied only when enabled; a disabled state starts nothing
                    // here.
                    ApplyAutoBackupSettings();
                }
            }
            catch { }
        }
    }
}
