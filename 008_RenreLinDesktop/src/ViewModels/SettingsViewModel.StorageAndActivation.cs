/*
 * Drives two settings areas: cleaning up project storage folders and activating or importing a
 * license. ApplyProjectStorageFolders turns analyzer results into ProjectStorageFolders,
 * subscribes to each item and preselects the deletable ones. CleanProjectStorageFoldersAsync
 * deletes the selected folders through a scoped StorageAnalyzerService and then rescans.
 * LoadLicenseInfo reads the current license from _licenseManager and fills every license display
 * and control property, and each activation command calls it after an attempt.
 * SetLicenseActionStatus is the shared feedback path, and _isUpdatingProjectStorageSelection stops
 * selection updates from re-entering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using RenreLin.Scanner.Abstractions;
using RenreLin.Signing.Abstractions;
using System.Windows;
using Wpf.Ui.Controls;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Diagnostics;
using RenreLin.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using RenreLin.Infrastructure;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task CleanProjectStorageFoldersAsync()
    {
        // The busy flag stays set for the whole delete-and-rescan, so invoking the command again
        // meanwhile returns without doing anything.
        if (IsCleaningProjectStorageFolders)
        {
            return;
        }

        // An item must be both deletable and selected to count, so a selected active project
        // folder is never passed to the cleaner from here.
        var selectedFolders = ProjectStorageFolders
            .Where(f => f.IsDeletable && f.IsSelected)
            .ToList();

        if (selectedFolders.Count == 0)
        {
            StatusMessage = Loc["Settings.StorageDeletedNothingSelected"];
            return;
        }

        // The total is only for the confirmation text. For example, folders of 1,048,576 and
        // 524,288 bytes sum to 1,572,864, which FormatBytes shows as "1.50 MB".
        var totalBytes = selectedFolders.Sum(f => f.TotalSizeBytes);
        var confirm = System.Windows.MessageBox.Show(
            string.Format(Loc["Settings.StorageDeletedCleanConfirmMsg"], selectedFolders.Count, FormatBytes(totalBytes)),
            Loc["Settings.StorageDeletedCleanConfirmTitle"],
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes cancels, including closing the dialog.
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            StatusMessage = RenreLin.Application.Services.LocalizationService.Instance["SetV.S172"];
            return;
        }

        // The paths are copied into a plain list before the background work starts, so the worker
        // lambda never reads the bound collection.
        var paths = selectedFolders.Select(f => f.StoragePath).ToList();

        try
        {
            IsCleaningProjectStorageFolders = true;
            // The work runs on a thread-pool thread inside its own DI scope, so the scoped service
            // and its dependencies are created and disposed within this call.
            var result = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<StorageAnalyzerService>();
                return await service.CleanDeletedProjectStorageAsync(paths);
            });

            // The message is built before the rescan. The partial variant adds the count of
            // folders that failed to delete.
            var resultMessage = result.HasErrors
                ? string.Format(Loc["Settings.StorageDeletedCleanPartial"], result.FoldersDeleted, result.FreedFormatted, result.FoldersFailed)
                : string.Format(Loc["Settings.StorageDeletedCleanDone"], result.FoldersDeleted, result.FreedFormatted);

            _ = result.HasErrors;

            // The rescan rebuilds the folder list so deleted entries disappear. The result message
            // is assigned afterwards, so it is the last status this method writes.
            await AnalyzeStorageAsync();
            StatusMessage = resultMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = RenreLin.Application.Services.LocalizationService.Instance.Format("SetI.T028", ex.Message);
        }
        finally
        {
            // The flag is cleared on success, failure or exception, so the command stays usable.
            IsCleaningProjectStorageFolders = false;
        }
    }

    [RelayCommand]
    private void OpenProjectStorageFolder(ProjectStorageFolderItem? folder)
    {
        if (folder == null) return;

        try
        {
            // A folder can vanish after the last scan, so existence is checked and reported
            // instead of asking the shell to open a missing path.
            if (!Directory.Exists(folder.StoragePath))
            {
                StatusMessage = Loc["Settings.StorageDeletedFolderMissing"];
                return;
            }

            // UseShellExecute lets the shell open the directory with its default handler. Without
            // it, Process.Start would try to run the path as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = folder.StoragePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusMessage = RenreLin.Application.Services.LocalizationService.Instance.Format("SetI.T029", ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the list from scratch: active and inactive projects first, then deleted and orphan
    /// folders. Handlers on the old items are removed first, so discarded items no longer call back
    /// into this view model.
    /// </summary>
    private void ApplyProjectStorageFolders(
        IReadOnlyList<ProjectStorageInfo> activeProjects,
        IReadOnlyList<DeletedProjectStorageInfo> deletableFolders)
    {
        foreach (var item in ProjectStorageFolders)
        {
            item.PropertyChanged -= OnProjectStorageFolderItemChanged;
        }

        var items = new List<ProjectStorageFolderItem>();

        foreach (var project in activeProjects)
        {
            // Projects with a blank path or a missing directory are skipped. Deletable folders are
            // not filtered this way.
            if (string.IsNullOrWhiteSpace(project.StoragePath) || !Directory.Exists(project.StoragePath))
            {
                continue;
            }

            // Every status other than Active maps to the Inactive kind.
            var kind = project.Status == ProjectStatus.Active
                ? ProjectStorageFolderKind.Active
                : ProjectStorageFolderKind.Inactive;

            // Project items get a null deletion date. Deleted and orphan items get a null project
            // status.
            items.Add(new ProjectStorageFolderItem(
                kind,
                project.ProjectId,
                project.ProjectCode,
                project.ProjectName,
                project.StoragePath,
                null,
                project.TotalSizeBytes,
                project.FileCount,
                project.Status));
        }

        foreach (var folder in deletableFolders)
        {
            items.Add(new ProjectStorageFolderItem(
                folder.IsOrphan ? ProjectStorageFolderKind.Orphan : ProjectStorageFolderKind.Deleted,
                folder.ProjectId,
                folder.ProjectCode,
                folder.ProjectName,
                folder.StoragePath,
                folder.DeletedAt,
                folder.TotalSizeBytes,
                folder.FileCount,
                null));
        }

        // The items are subscribed before preselection runs, which is why the guard below is
        // needed.
        foreach (var item in items)
        {
            item.PropertyChanged += OnProjectStorageFolderItemChanged;
        }

        ProjectStorageFolders = new ObservableCollection<ProjectStorageFolderItem>(items);
        _projectStorageFoldersScanned = true;

        // With the guard set, preselection does not recompute select-all once per item. It is
        // computed once after the loop. With 3 deletable and 2 active items, the three deletable
        // ones are selected and select-all becomes true.
        _isUpdatingProjectStorageSelection = true;
        foreach (var item in items)
        {
            item.IsSelected = item.IsDeletable;
        }

        var deletableItems = items.Where(i => i.IsDeletable).ToList();
        // The Count check matters because All returns true on an empty sequence. Without it,
        // select-all would read as checked when there is nothing to delete.
        IsAllDeletableProjectStorageFoldersSelected = deletableItems.Count > 0 && deletableItems.All(i => i.IsSelected);
        _isUpdatingProjectStorageSelection = false;

        HasProjectStorageFolders = items.Count > 0;
        HasDeletableProjectStorageFolders = deletableItems.Count > 0;
        UpdateProjectStorageFoldersSummary();
    }

    /// <summary>
    /// Only IsSelected changes are handled, and those made while the guard is set are ignored.
    /// </summary>
    private void OnProjectStorageFolderItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProjectStorageFolderItem.IsSelected)) return;
        if (_isUpdatingProjectStorageSelection) return;

        // Select-all is recomputed with the guard raised, so any item events raised during the
        // assignment return early at the check above.
        _isUpdatingProjectStorageSelection = true;
        var deletableItems = ProjectStorageFolders.Where(f => f.IsDeletable).ToList();
        IsAllDeletableProjectStorageFoldersSelected = deletableItems.Count > 0 && deletableItems.All(f => f.IsSelected);
        _isUpdatingProjectStorageSelection = false;

        // StorageSelectedCountText is computed rather than stored, so its change notification has
        // to be raised by hand.
        OnPropertyChanged(nameof(StorageSelectedCountText));
    }

    /// <summary>
    /// Recomputed on every read and counts deletable items only. If 2 of 5 deletable folders are
    /// selected, the format receives 2 and 5, whatever the number of active folders.
    /// </summary>
    public string StorageSelectedCountText
    {
        get
        {
            var deletableItems = ProjectStorageFolders.Where(f => f.IsDeletable).ToList();
            var selectedCount = deletableItems.Count(f => f.IsSelected);
            return string.Format(Loc["Settings.StorageSelectedCount"], selectedCount, deletableItems.Count);
        }
    }

    /// <summary>
    /// The summary picks the first case that applies. Deletable folders show their count and total
    /// size. Otherwise, if only active folders exist, their count is shown. An empty list shows
    /// different text depending on whether a scan has run.
    /// </summary>
    private void UpdateProjectStorageFoldersSummary()
    {
        OnPropertyChanged(nameof(StorageSelectedCountText));

        var deletableItems = ProjectStorageFolders.Where(f => f.IsDeletable).ToList();
        var activeCount = ProjectStorageFolders.Count - deletableItems.Count;

        if (deletableItems.Count > 0)
        {
            ProjectStorageFoldersSummary = string.Format(Loc["Settings.StorageDeletedFound"],
                deletableItems.Count,
                FormatBytes(deletableItems.Sum(f => f.TotalSizeBytes)));
            return;
        }

        if (ProjectStorageFolders.Count > 0)
        {
            ProjectStorageFoldersSummary = string.Format(Loc["Settings.StorageActiveOnly"], activeCount);
            return;
        }

        ProjectStorageFoldersSummary = _projectStorageFoldersScanned
            ? Loc["Settings.StorageDeletedNone"]
            : Loc["Settings.StorageDeletedNotScanned"];
    }

    [RelayCommand]
    private void OpenStorageFolder()
    {
        try
        {
            // A missing default storage directory is silently ignored. Only launch failures are
            // reported.
            if (Directory.Exists(DefaultStoragePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = DefaultStoragePath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            StatusMessage = RenreLin.Application.Services.LocalizationService.Instance.Format("SetI.T030", ex.Message);
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB. For example, 1,536
    /// bytes becomes 1.5 after one division and is shown as "1.50 KB". Larger values stay in TB,
    /// such as "2048.00 TB". Zero and negative input give "0 B", and the decimal separator follows
    /// the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        double dblBytes = bytes;
        while (dblBytes >= 1024 && i < suffix.Length - 1)
        {
            dblBytes /= 1024;
            i++;
        }
        return $"{dblBytes:F2} {suffix[i]}";
    }

    /// <summary>
    /// Every activation path calls this after an attempt, so all license text, badges, progress and
    /// command availability come from one validation of the stored license.
    /// </summary>
    public void LoadLicenseInfo()
    {
        MachineId = MachineFingerprint.GetFingerprint();

        var info = _licenseManager.ValidateCurrentLicense();

        // Status text
        LicenseStatusText = info.Status switch
        {
            LicenseStatus.Valid => Loc["License.Valid"],
            LicenseStatus.TrialValid => string.Format(Loc["License.TrialValid"], info.DaysRemaining),
            LicenseStatus.TrialExpired => Loc["License.TrialExpired"],
            LicenseStatus.Expired => Loc["License.Expired"],
            LicenseStatus.MachineMismatch => Loc["License.MachineMismatch"],
            LicenseStatus.InvalidSignature => Loc["License.InvalidSignature"],
            _ => Loc["License.UnlicensedFull"]
        };

        // Both expired states share one icon, and so do both integrity failures. Any status not
        // listed falls to the default.
        LicenseStatusIcon = info.Status switch
        {
            LicenseStatus.Valid => SymbolRegular.CheckmarkCircle24,
            LicenseStatus.TrialValid => SymbolRegular.Timer24,
            LicenseStatus.TrialExpired => SymbolRegular.DismissCircle24,
            LicenseStatus.Expired => SymbolRegular.DismissCircle24,
            LicenseStatus.MachineMismatch => SymbolRegular.ShieldError24,
            LicenseStatus.InvalidSignature => SymbolRegular.ShieldError24,
            _ => SymbolRegular.ShieldQuestion24
        };

        // None gets its own badge color. Every other status except Valid and TrialValid falls to
        // the last value.
        StatusBadgeBrush = info.Status switch
        {
            LicenseStatus.Valid => "#10B981",
            LicenseStatus.TrialValid => "#F59E0B",
            LicenseStatus.None => "#6B7280",
            _ => "#EF4444"
        };

        // An expired license still counts as having details to show, so SKU, key and activation
        // date stay visible after expiry. This is not the case for a machine mismatch or a bad
        // signature.
        var hasLicense = info.IsActive || info.Status == LicenseStatus.Expired;

        // License details
        CustomerNameText = string.IsNullOrWhiteSpace(info.CustomerName) ? "—" : info.CustomerName;
        // An active license shows its edition and None shows the unlicensed text. Any other
        // inactive state wraps the edition in the invalid-edition format.
        EditionText = info.IsActive
            ? info.Edition
            : (info.Status == LicenseStatus.None
                ? Loc["License.Unlicensed"]
                : string.Format(Loc["License.InvalidEdition"], info.Edition));
        SkuCodeText = hasLicense ? info.EffectiveSkuCode : "—";
        ActiveLicenseCodeText = hasLicense && !string.IsNullOrWhiteSpace(info.ProductKey) ? info.ProductKey : "—";
        // DateTime.MinValue is the marker for a license with no activation date.
        ActivatedAtText = hasLicense && info.ActivatedAt != DateTime.MinValue
            ? info.ActivatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            : "—";

        HasEditionBadge = hasLicense;

        // Show page quota info if applicable
        if (info.HasPageQuota && hasLicense)
        {
            // The larger of the two usage counters is shown, so 120 and 150 display as 150.
            var effectiveUsed = Math.Max(info.UsedPages, info.DeviceUsedPages);
            // MaxPages is read through .Value, so HasPageQuota must imply that a maximum is
            // present. The daily flag switches between per-day and total wording.
            var scannedText = info.IsDailyPageLimit
                ? $"Hôm nay đã quét: {effectiveUsed:N0} / {info.MaxPages!.Value:N0} trang/ngày (Còn lại hôm nay: {info.RemainingPages:N0} trang)"
                : $"Đã quét: {effectiveUsed:N0} / {info.MaxPages!.Value:N0} trang (Còn lại: {info.RemainingPages:N0} trang)";
            ExpirationDateText = info.ExpirationDisplayString + " • " + scannedText;
        }
        else
        {
            ExpirationDateText = info.ExpirationDisplayString;
        }

        // Time remaining
        TimeRemainingText = info.Status switch
        {
            LicenseStatus.None => Loc["License.StatusUnlicensed"],
            LicenseStatus.MachineMismatch => Loc["License.StatusMachineMismatch"],
            LicenseStatus.InvalidSignature => Loc["License.StatusInvalidSignature"],
            LicenseStatus.Expired or LicenseStatus.TrialExpired => Loc["License.StatusExpired"],
            _ => !info.ExpiresAt.HasValue
                ? Loc["License.StatusPermanent"]
                : info.DaysRemaining < 0
                    ? Loc["License.StatusExpired"]
                    : info.DaysRemaining == 0
                        ? Loc["License.StatusExpiresToday"]
                        : info.DaysRemaining == 1
                            ? Loc["License.StatusOneDayRemaining"]
                            : string.Format(Loc["License.StatusDaysRemaining"], info.DaysRemaining)
        };

        TimeRemainingFormatted = string.Format(Loc["Settings.LicenseTimeRemaining"], TimeRemainingText);
        DaysRemaining = info.DaysRemaining;

        // Progress is the remaining share of the licensed span, clamped to 0–100. With a 30-day
        // span and 12 days left it is 40. Remaining time is measured against UtcNow.
        if (info.IsActive)
        {
            if (info.ExpiresAt.HasValue && info.ActivatedAt != DateTime.MinValue)
            {
                var totalDays = (info.ExpiresAt.Value - info.ActivatedAt).TotalDays;
                if (totalDays > 0)
                {
                    var remainingDays = (info.ExpiresAt.Value - DateTime.UtcNow).TotalDays;
                    TimeRemainingPercent = Math.Clamp((remainingDays / totalDays) * 100, 0, 100);
                }
                else
                {
                    TimeRemainingPercent = 0;
                }
            }
            else
            {
                // An active license with no expiry or no activation date shows a full bar.
                TimeRemainingPercent = 100;
            }
        }
        else
        {
            TimeRemainingPercent = 0;
        }

        // Controls
        IsLicensed = info.IsActive && !info.IsTrial;
        IsNotLicensed = !info.IsActive || info.IsTrial;
        IsTrialActive = info.IsTrial && info.IsActive;
        CanActivateTrial = _licenseManager.CanActivateTrial();
        // A license file alone is enough to allow deactivation, so an invalid or expired file can
        // still be removed.
        CanDeactivateLicense = info.IsActive || _licenseManager.HasLicenseFile;
        // Refreshing online needs a license that is or was active (active, expired or trial
        // expired) plus either a product key or a trial.
        CanRefreshOnlineLicense = (info.IsActive || info.Status == LicenseStatus.Expired || info.Status == LicenseStatus.TrialExpired) &&
                                  (!string.IsNullOrWhiteSpace(info.ProductKey) || info.IsTrial);

        // Features
        FeaturesText = string.Join(", ", info.EnabledFeatures.Select(LicenseFeature.GetDisplayName));
        // Joining an empty list gives an empty string, which is replaced by a dash.
        if (info.EnabledFeatures.Count == 0) FeaturesText = "—";

        // Digital Signature feature access
        IsDigitalSignatureAllowed = _licenseManager.IsFeatureAllowed("DigitalSignature");
        DigitalSignatureLockReason = _licenseManager.GetFeatureLockReason("DigitalSignature");

        // If the selected OCR engine is no longer allowed by the license, it falls back to
        // Tesseract. _isLoadingSettings is restored to its previous value, not cleared, so a call
        // made during settings loading keeps that state.
        if (SelectedOcrEngine == "PaddleOCR (Local Service)" &&
            !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            var wasLoadingSettings = _isLoadingSettings;
            _isLoadingSettings = true;
            try
            {
                SelectedOcrEngine = "Tesseract OCR (Local)";
            }
            finally
            {
                _isLoadingSettings = wasLoadingSettings;
            }
        }

        // Bound scanner info
        IsScannerBundled = info.IsScannerBundled;
        var scannerText = info.IsScannerBundled
            ? FormatBoundScannerInfoText(info.ScannerSerial, info.ScannerModel, info.ScannerVendor)
            : string.Empty;

        // This builds the same quota text as the expiration line. It goes under the scanner info
        // on its own line, or stands alone when there is no scanner info.
        if (info.HasPageQuota && hasLicense)
        {
            var effectiveUsed = Math.Max(info.UsedPages, info.DeviceUsedPages);
            var scannedText = info.IsDailyPageLimit
                ? $"Hôm nay đã quét: {effectiveUsed:N0} / {info.MaxPages!.Value:N0} trang/ngày (Còn lại hôm nay: {info.RemainingPages:N0} trang)"
                : $"Đã quét: {effectiveUsed:N0} / {info.MaxPages!.Value:N0} trang (Còn lại: {info.RemainingPages:N0} trang)";
            BoundScannerInfoText = string.IsNullOrWhiteSpace(scannerText)
                ? scannedText
                : scannerText + Environment.NewLine + scannedText;
        }
        else
        {
            BoundScannerInfoText = scannerText;
        }
    }

    /// <summary>
    /// With at most one normalized serial, one localized line is returned with the model or
    /// "Scanner". With several serials, entry i pairs serial i with name i and vendor i. A single
    /// name or vendor is applied to every entry.
    /// </summary>
    private static string FormatBoundScannerInfoText(
        string? scannerSerial,
        string? scannerModel,
        string? scannerVendor)
    {
        var serials = ScannerSerialNormalizer.SplitNormalized(scannerSerial);
        if (serials.Count <= 1)
        {
            return RenreLin.Application.Services.LocalizationService.Instance.Format(
                "SetI2.T003",
                scannerModel ?? "Scanner", scannerSerial);
        }

        // TrimEntries without RemoveEmptyEntries keeps empty pieces, so name and vendor positions
        // stay aligned with the serial positions.
        var names = string.IsNullOrWhiteSpace(scannerModel)
            ? new List<string>()
            : scannerModel.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.TrimEntries).ToList();

        var vendors = string.IsNullOrWhiteSpace(scannerVendor)
            ? new List<string>()
            : scannerVendor.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.TrimEntries).ToList();

        // Looks for a connected scanner whose normalized serial is licensed and stops at the first
        // match. Detection errors are swallowed so the list still renders without the connection
        // note.
        string? presentInfo = null;
        try
        {
            var present = ScannerHardwareDetector.GetPresentScanners();
            foreach (var p in present)
            {
                var normalized = ScannerSerialNormalizer.Normalize(p.SerialNumber);
                if (string.IsNullOrEmpty(normalized)) continue;
                var matchedIdx = -1;
                for (var i = 0; i < serials.Count; i++)
                {
                    if (string.Equals(serials[i], normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedIdx = i;
                        break;
                    }
                }
                if (matchedIdx >= 0)
                {
                    // The connected device's name comes from the name at its index, then from a
                    // single shared name, then from the name the hardware reports.
                    var name = matchedIdx < names.Count ? names[matchedIdx] : (names.Count == 1 ? names[0] : (p.Name ?? "Scanner"));
                    presentInfo = $"Đang kết nối: {name} (S/N: {serials[matchedIdx]})";
                    break;
                }
            }
        }
        catch { }

        // At most 20 entries are listed. With 25 serials there are 20 lines and then one line for
        // the 5 that remain.
        var max = Math.Min(serials.Count, 20);
        var lead = !string.IsNullOrWhiteSpace(presentInfo)
            ? $"Bản quyền gắn kèm {serials.Count:N0} máy scan ({presentInfo}):"
            : $"Bản quyền gắn kèm {serials.Count:N0} máy scan:";
        var lines = new List<string>(max + 2) { lead };
        for (var i = 0; i < max; i++)
        {
            // If names holds only "A" and there are no vendors, every line shows "A" with no
            // vendor in parentheses.
            var name = i < names.Count ? names[i] : (names.Count == 1 ? names[0] : "Scanner");
            var vendor = i < vendors.Count ? vendors[i] : (vendors.Count == 1 ? vendors[0] : string.Empty);
            var displayName = string.IsNullOrWhiteSpace(vendor) ? name : $"{name} ({vendor})";
            lines.Add($"• {i + 1}. {displayName} — S/N: {serials[i]}");
        }
        if (serials.Count > 20)
        {
            lines.Add($"• ... và {serials.Count - 20:N0} máy scan khác trong danh sách cấp phép.");
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Writes both the page status and the license message. The brush gives pending precedence over
    /// error.
    /// </summary>
    private void SetLicenseActionStatus(string message, bool isError = false, bool isPending = false)
    {
        StatusMessage = message;
        LicenseActionMessage = message;
        HasLicenseActionMessage = !string.IsNullOrWhiteSpace(message);
        LicenseActionBrush = isPending ? "#3B82F6" : isError ? "#EF4444" : "#10B981";
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        try
        {
            // Clipboard access can throw when the clipboard is busy, and this is reported as an
            // error instead of escaping the command.
            System.Windows.Clipboard.SetText(MachineId);
            SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance["SetV.S181"]);
        }
        catch (Exception ex)
        {
            SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance.Format("SetI.T031", ex.Message), isError: true);
        }
    }

    [RelayCommand]
    private async Task ActivateProductKeyAsync()
    {
        // Refused while a full, non-trial license is active. A trial can still be replaced.
        if (IsLicensed)
        {
            SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance["SetV.S081"], isError: true);
            return;
        }
        if (string.IsNullOrWhiteSpace(ProductKey))
        {
            SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance["SetV.S136"], isError: true);
            return;
        }

        var trimmed = ProductKey.Trim();
        // Prefix matching is case-insensitive on the trimmed key. Matching keys go to online
        // activation, and anything else is treated as a license string for offline activation.
        if ((trimmed.StartsWith("VHD-", StringComparison.OrdinalIgnoreCase) ||
             trimmed.StartsWith("VHS-", StringComparison.OrdinalIgnoreCase) ||
             trimmed.StartsWith("LIC-", StringComparison.OrdinalIgnoreCase)) &&
            !trimmed.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase))
        {
            await ActivateOnlineAsync();
            return;
        }

        // The pending status is shown before the await, so it stays visible while activation runs.
        SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance["SetV.S156"], isPending: true);
        var (success, message) = await _licenseManager.ActivateFromStringAsync(ProductKey);
        // License info is reloaded before the final message. The key is cleared only on success,
        // so a failed key stays in place for editing.
        LoadLicenseInfo();
        SetLicenseActionStatus(message, isError: !success);
        if (success) ProductKey = string.Empty;
    }

    [RelayCommand]
    private void GenerateActivationRequest()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Activation Request (*.req)|*.req",
            FileName = $"ActivationRequest_{DateTime.Now:yyyyMMdd}.req"
        };
        if (dialog.ShowDialog() == true)
        {
            // The dash placeholder is turned back into an empty string so it is never sent as a
            // customer name. Cancelling the dialog writes nothing.
            var req = _licenseManager.GenerateOfflineRequest(ProductKey, CustomerNameText == "—" ? "" : CustomerNameText);
            File.WriteAllText(dialog.FileName, req, Encoding.UTF8);
            SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance.Format("SetI.T032", dialog.FileName));
        }
    }

    [RelayCommand]
    private async Task ImportLicenseFileAsync()
    {
        if (IsLicensed)
        {
            SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance["SetV.S082"], isError: true);
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "License Files (*.vhlic;*.lic)|*.vhlic;*.lic|All Files (*.*)|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                var content = await File.ReadAllTextAsync(dialog.FileName, Encoding.UTF8);
                // Trim does not remove a byte-order mark, so it is stripped explicitly between
                // trims. Null content becomes empty.
                var cleanedContent = (content ?? string.Empty).Trim().TrimStart('\uFEFF').Trim();

                // In multi-line content, the first line starting with either license prefix is
                // used. If there is none, the whole text is kept.
                if (cleanedContent.Contains('\n'))
                {
                    var firstLine = cleanedContent
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Trim().TrimStart('\uFEFF').Trim())
                        .FirstOrDefault(l => l.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase) ||
                                             l.StartsWith("v1.", StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(firstLine)) cleanedContent = firstLine;
                }

                // Content that looks like a product key is put into ProductKey and routed to
                // online activation.
                if ((cleanedContent.StartsWith("VHD-", StringComparison.OrdinalIgnoreCase) ||
                     cleanedContent.StartsWith("VHS-", StringComparison.OrdinalIgnoreCase) ||
                     cleanedContent.StartsWith("LIC-", StringComparison.OrdinalIgnoreCase)) &&
                    !cleanedContent.StartsWith("VHSLIC:", StringComparison.OrdinalIgnoreCase))
                {
                    ProductKey = cleanedContent;
                    await ActivateOnlineAsync();
                    return;
                }

                // The current license text is kept so it can be put back if the imported one is
                // saved but fails validation. A failed read leaves it null, which leads to
                // deactivation instead.
                string? previousBackup = null;
                if (_licenseManager.HasLicenseFile && File.Exists(_licenseManager.LicenseFilePath))
                {
                    try
                    {
                        previousBackup = await File.ReadAllTextAsync(_licenseManager.LicenseFilePath, Encoding.UTF8);
                    }
                    catch { }
                }

                var (success, message) = await _licenseManager.ActivateFromStringAsync(cleanedContent);
                // A reported success is checked again by validating. If the result is not active,
                // it becomes a failure with a status-specific message, and the previous license is
                // restored or the license is deactivated, so an invalid file does not replace a
                // working one.
                if (success)
                {
                    var info = _licenseManager.ValidateCurrentLicense();
                    if (!info.IsActive)
                    {
                        success = false;
                        message = info.Status switch
                        {
                            LicenseStatus.InvalidSignature => "Chữ ký bản quyền không hợp lệ hoặc dữ liệu đã bị chỉnh sửa.",
                            LicenseStatus.MachineMismatch => "Mã thiết bị trong file bản quyền không khớp với máy tính hiện tại.",
                            LicenseStatus.Expired or LicenseStatus.TrialExpired => "File bản quyền đã hết hạn sử dụng.",
                            _ => "File bản quyền không hợp lệ."
                        };

                        if (!string.IsNullOrWhiteSpace(previousBackup))
                        {
                            await _licenseManager.SaveLicenseAsync(previousBackup);
                        }
                        else
                        {
                            _licenseManager.Deactivate();
                        }
                    }
                }

                // License info is reloaded whatever the outcome, so the display matches the
                // license state after any restore or deactivation.
                LoadLicenseInfo();
                SetLicenseActionStatus(success ? RenreLin.Application.Services.LocalizationService.Instance["SetV.S095"] : RenreLin.Application.Services.LocalizationService.Instance.Format("SetI.T033", message), isError: !success);
            }
            catch (Exception ex)
            {
                SetLicenseActionStatus(RenreLin.Application.Services.LocalizationService.Instance.Format("SetI.T034", ex.Message), isError: true);
            }
        }
    }
}
