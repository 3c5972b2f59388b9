/*
 * Handles the appearance, OCR, scanner, storage-folder and storage-cleanup parts of the settings
 * screen. Relay commands read or write values through _appSettingsService, update the selection
 * flags and collections bound by the view, and report results through StatusMessage and message
 * boxes. The PaddleOCR package commands and the storage commands guard against re-entry with busy
 * flags (IsPaddlePackageBusy, IsStorageAnalyzing, IsScanningProjectStorageFolders). Finally blocks
 * clear those flags even when the work throws. Storage work runs inside Task.Run, and each call
 * resolves StorageAnalyzerService from its own DI scope, which is disposed when that work ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.License;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.Domain.Interfaces;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;
using RenreLin.Shared.Helpers;
using WpfApplication = System.Windows.Application;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel quản lý cài đặt ứng dụng.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task SelectThemeModeAsync(string modeParam)
    {
        // Maps the command parameter to the localized label shown in the picker. Any value other
        // than "Light" or "System", including null, falls to the Dark label.
        string displayMode = modeParam switch
        {
            "Light" => LocalizationService.Instance["SetV.S103"],
            "System" => LocalizationService.Instance["SetV.S128"],
            _ => LocalizationService.Instance["SetV.S123"]
        };

        // A different label only assigns SelectedThemeMode, and this method does not itself call
        // the theme service. When the label is already selected, the else branch updates the flags
        // and applies the theme directly, so clicking the current mode again still re-applies it.
        if (SelectedThemeMode != displayMode)
        {
            SelectedThemeMode = displayMode;
        }
        else
        {
            // Uses the same fallback as the label switch above, so an unknown parameter becomes
            // AppThemeMode.Dark in both places.
            var mode = modeParam switch
            {
                "Light" => AppThemeMode.Light,
                "System" => AppThemeMode.System,
                _ => AppThemeMode.Dark
            };

            UpdateThemeSelectionState(mode);
            await _themeService.SetThemeModeAsync(mode);
        }
    }

    /// <summary>
    /// Each flag compares against a single value, so at most one of the three is true. This lets
    /// radio-style bindings follow the chosen mode.
    /// </summary>
    private void UpdateThemeSelectionState(AppThemeMode mode)
    {
        IsDarkThemeSelected = mode == AppThemeMode.Dark;
        IsLightThemeSelected = mode == AppThemeMode.Light;
        IsSystemThemeSelected = mode == AppThemeMode.System;
    }

    /// <summary>
    /// Works the same way as the theme flags. At most one scale flag is true for any AppUiScale
    /// value.
    /// </summary>
    private void UpdateUiScaleSelectionState(AppUiScale scale)
    {
        IsSmallUiScaleSelected = scale == AppUiScale.Small;
        IsMediumUiScaleSelected = scale == AppUiScale.Medium;
        IsLargeUiScaleSelected = scale == AppUiScale.Large;
    }

    [RelayCommand]
    private async Task SelectUiScaleAsync(string scaleParam)
    {
        // While _isLoadingUiScale is set, the command does nothing. The scale is not saved and no
        // status message is shown.
        if (_isLoadingUiScale)
        {
            return;
        }

        var scale = UiScaleService.Parse(scaleParam);
        // Flags are updated before the save is awaited, so the selection changes in the view even
        // while the scale is still being stored.
        UpdateUiScaleSelectionState(scale);
        await _uiScaleService.SetScaleAsync(scale);
        // Small and Large have their own label keys. Every other parsed value is reported with the
        // Medium label.
        var labelKey = scale switch
        {
            AppUiScale.Small => "UiScale.Small",
            AppUiScale.Large => "UiScale.Large",
            _ => "UiScale.Medium"
        };
        var label = LocalizationService.Instance[labelKey];
        StatusMessage = LocalizationService.Instance.Format("UiScale.Saved", label);
    }
    #region Language

    [RelayCommand]
    private async Task SelectLanguageAsync(string langCode)
    {
        LocalizationService.Instance.SetLanguage(langCode);
        // Reads the language back from the service instead of reusing langCode, so
        // SelectedLanguage and the two flags reflect whatever the service actually applied.
        SelectedLanguage = LocalizationService.Instance.CurrentLanguage;
        IsVietnameseLanguageSelected = LocalizationService.Instance.IsVietnamese;
        IsEnglishLanguageSelected = LocalizationService.Instance.IsEnglish;

        // Lưu vào DB
        try
        {
            // The language is already switched in memory at this point. If the save throws, the
            // exception is swallowed and the switch message below is still shown.
            await _appSettingsService.SetValueAsync("AppLanguage", langCode, "Appearance", LocalizationService.Instance["SetV.S092"]);
        }
        catch
        {
        }

        // The Vietnamese message comes from the resource table, while the English message is a
        // fixed literal.
        StatusMessage = LocalizationService.Instance.IsVietnamese
            ? LocalizationService.Instance["SetV.S168"]
            : "Switched interface to: English";
    }

    #endregion Language

    #region OCR Settings

    private async Task SaveOcrEngineAsync(string value)
    {
        // Only the exact PaddleOCR display label maps to "PaddleOCR". Every other string is stored
        // as "Tesseract".
        var dbValue = value == "PaddleOCR (Local Service)" ? "PaddleOCR" : "Tesseract";

        // If PaddleOCR is not licensed, the lock reason is shown, the picker reverts to the
        // Tesseract label, and the method returns before anything is saved.
        if (dbValue == "PaddleOCR" && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            StatusMessage = _licenseManager.GetFeatureLockReason("OcrPaddle");
            MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S057"], MessageBoxButton.OK, MessageBoxImage.Warning);
            SelectedOcrEngine = "Tesseract OCR (Local)";
            return;
        }

        // Tesseract is refused only when basic OCR is locked and PaddleOCR is allowed, and then
        // the picker is switched to PaddleOCR. If both features are locked, this check does not
        // match and Tesseract is saved.
        if (dbValue == "Tesseract" && !_licenseManager.IsFeatureAllowed("OcrBasic") && _licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            StatusMessage = _licenseManager.GetFeatureLockReason("OcrBasic");
            MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S057"], MessageBoxButton.OK, MessageBoxImage.Warning);
            SelectedOcrEngine = "PaddleOCR (Local Service)";
            return;
        }

        // The engine is persisted only after both license checks have passed.
        await _appSettingsService.SetValueAsync("OcrEngineType", dbValue, "OCR", "Default OCR Engine for text recognition");
        StatusMessage = LocalizationService.Instance.Format("SetI.T014", value);

        // Choosing PaddleOCR while its package is missing offers a download. Answering Yes runs
        // the same download command the view exposes, including its license and busy checks.
        if (dbValue == "PaddleOCR" && !_paddlePackageService.IsInstalled)
        {
            var offer = MessageBox.Show(
                LocalizationService.Instance["Ocr.PaddlePackageMissingPrompt"],
                LocalizationService.Instance["Ocr.PaddlePackageTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (offer == MessageBoxResult.Yes)
            {
                await DownloadPaddlePackageAsync();
            }
        }
    }

    /// <summary>
    /// Đồng bộ trạng thái gói PaddleOCR đã cài trong thư mục động.
    /// </summary>
    public void RefreshPaddlePackageStatus()
    {
        // A null result from DescribeMissingParts means nothing is missing, and the text then
        // shows the install root. Any other value is the description of the missing parts and is
        // placed in the not-installed message.
        IsPaddlePackageInstalled = _paddlePackageService.IsInstalled;
        var missing = PaddlePackageService.DescribeMissingParts(_paddlePackageService.InstallRoot);
        PaddlePackageStatusText = missing is null
            ? LocalizationService.Instance.Format("Ocr.PaddlePackageInstalled", _paddlePackageService.InstallRoot)
            : LocalizationService.Instance.Format("Ocr.PaddlePackageNotInstalled", missing);
    }

    /// <summary>
    /// Tải gói PaddleOCR từ server (releases) và cài vào thư mục dữ liệu động.
    /// </summary>
    [RelayCommand]
    private async Task DownloadPaddlePackageAsync()
    {
        // The license check runs before the busy check, so a locked feature always shows its
        // warning.
        if (!_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            StatusMessage = _licenseManager.GetFeatureLockReason("OcrPaddle");
            MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (IsPaddlePackageBusy)
        {
            return;
        }

        // Results are only recorded inside the try block. The dialogs are shown after the finally
        // block, once IsPaddlePackageBusy is false again, because InstallPaddlePackageFromZipAsync
        // returns immediately while that flag is still set.
        string? failureMessage = null;
        string? successMessage = null;
        try
        {
            IsPaddlePackageBusy = true;
            PaddlePackageProgressText = string.Empty;

            // The stored PaddlePackageUrl setting takes priority. A null, empty or whitespace
            // value falls back to the built-in address.
            var url = await _appSettingsService.GetValueAsync("PaddlePackageUrl");
            if (string.IsNullOrWhiteSpace(url))
            {
                url = "https://downloads.example/downloads/paddle_worker_win-x64.zip";
            }

            // Progress<string> is created on the calling thread and posts its callbacks to that
            // thread's context. Progress text from the service therefore updates the bound
            // property there.
            var progress = new Progress<string>(text => PaddlePackageProgressText = text);
            var result = await _paddlePackageService.DownloadAndInstallAsync(url, progress);
            StatusMessage = result.Message;
            if (!result.Success)
            {
                failureMessage = result.Message;
            }
            else
            {
                successMessage = result.Message;
            }
        }
        finally
        {
            // Runs even if the download throws. In that case the exception propagates after this
            // block, and neither the success dialog nor the zip offer is shown.
            IsPaddlePackageBusy = false;
            PaddlePackageProgressText = string.Empty;
            RefreshPaddlePackageStatus();
        }

        if (failureMessage != null)
        {
            await OfferLocalArchiveInstallAsync(failureMessage);
        }
        else if (successMessage != null)
        {
            ShowPaddlePackageSuccess(successMessage);
        }
    }

    /// <summary>
    /// Yes is the default button, so pressing Enter goes straight to picking a local archive. The
    /// picker still checks the license and busy flag again.
    /// </summary>
    private async Task OfferLocalArchiveInstallAsync(string failureMessage)
    {
        var offer = MessageBox.Show(
            failureMessage + "\n\n" + "Bạn có muốn chọn tệp .zip có sẵn trên máy/ổ mạng để cài ngay không?",
            LocalizationService.Instance["Ocr.PaddlePackageTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.Yes);
        if (offer == MessageBoxResult.Yes)
        {
            await InstallPaddlePackageFromZipAsync();
        }
    }

    /// <summary>
    /// Static because it uses only the message and localized strings. The download path and the
    /// archive path both end here on success.
    /// </summary>
    private static void ShowPaddlePackageSuccess(string message)
    {
        var loc = LocalizationService.Instance;
        MessageBox.Show(
            message + "\n\n" + loc["Ocr.PaddlePackageSuccessHint"],
            loc["Ocr.PaddlePackageTitle"],
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Cài PaddleOCR từ file zip đã có sẵn trên đĩa (không dùng link).
    /// </summary>
    [RelayCommand]
    private async Task InstallPaddlePackageFromZipAsync()
    {
        // Uses the same order of guards as the download command: license first, then the busy
        // flag.
        if (!_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            StatusMessage = _licenseManager.GetFeatureLockReason("OcrPaddle");
            MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (IsPaddlePackageBusy)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.Instance["Ocr.PaddlePackagePickZip"],
            Filter = "PaddleOCR package (*.zip)|*.zip|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        // Cancelling the picker returns before the busy flag is set, so nothing needs resetting.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            IsPaddlePackageBusy = true;
            PaddlePackageProgressText = string.Empty;
            var progress = new Progress<string>(text => PaddlePackageProgressText = text);
            // CheckFileExists means the chosen path existed when the dialog closed. Whether the
            // file is a valid archive is left to InstallFromArchiveAsync, and its result message
            // reports the outcome.
            var result = await _paddlePackageService.InstallFromArchiveAsync(dialog.FileName, progress);
            StatusMessage = result.Message;
            if (!result.Success)
            {
                MessageBox.Show(result.Message, LocalizationService.Instance["Ocr.PaddlePackageTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                ShowPaddlePackageSuccess(result.Message);
            }
        }
        finally
        {
            // Clears busy state and progress and re-reads the install status whether the install
            // succeeded, failed or threw.
            IsPaddlePackageBusy = false;
            PaddlePackageProgressText = string.Empty;
            RefreshPaddlePackageStatus();
        }
    }

    /// <summary>
    /// Gỡ gói PaddleOCR vừa cài — có xác nhận, có thể cài lại sau.
    /// </summary>
    [RelayCommand]
    private void UninstallPaddlePackage()
    {
        // Removal runs only after an explicit Yes. Unlike the install commands, it does not
        // consult the license or the busy flag.
        var confirm = MessageBox.Show(
            LocalizationService.Instance["Ocr.PaddlePackageRemoveConfirm"],
            LocalizationService.Instance["Ocr.PaddlePackageTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Runs synchronously on the calling thread. Its message becomes the status whether or not
        // it succeeded, and the install status is then re-read.
        var result = _paddlePackageService.Uninstall();
        StatusMessage = result.Message;
        RefreshPaddlePackageStatus();
    }

    private async Task SaveOcrConfidenceThresholdAsync(int value)
    {
        // The threshold is stored as its decimal string. Reading it back depends on whatever code
        // parses OcrConfidenceThreshold.
        await _appSettingsService.SetValueAsync("OcrConfidenceThreshold", value.ToString(), "OCR", "Minimum confidence threshold for OCR QC");
    }
    #endregion OCR Settings

    #region Scanner Settings

    private async Task SaveIncludeOfflineScannersAsync(bool value)
    {
        // The flag is stored as the literal "true" or "false". The scanner list is then reloaded
        // so the new filter shows at once.
        await _appSettingsService.SetValueAsync(
            "ScannerIncludeOfflineDevices",
            value ? "true" : "false",
            "Scanner",
            "Show scanner sources that are installed but not currently connected");
        await LoadAvailableScannersInternalAsync();
    }

    private async Task SaveConnectionProtocolAsync(string value)
    {
        // Known protocol names are stored unchanged. Any other value, such as a display label, is
        // stored as "All".
        var dbValue = value switch
        {
            "TWAIN" => "TWAIN",
            "WIA" => "WIA",
            "ISIS" => "ISIS",
            _ => "All"
        };
        await _appSettingsService.SetValueAsync("ScannerConnectionProtocol", dbValue, "Scanner", "Preferred connection protocol for scanners");
        StatusMessage = LocalizationService.Instance.Format("SetI.T015", value);
        await LoadAvailableScannersInternalAsync();
    }

    /// <summary>
    /// Rebuilds the scanner list and keeps the current selection when the same device is still
    /// present.
    /// </summary>
    private async Task LoadAvailableScannersInternalAsync()
    {
        try
        {
            var scanners = await _scannerService.GetAllScannersAsync();
            // _scannerInfos and Scanners are filled from the same sequence in the same order, so a
            // label's position matches its info entry.
            _scannerInfos = scanners.ToList();
            // If GetAllScannersAsync throws, execution never reaches this Clear. The previous list
            // and selection are then left as they were.
            Scanners.Clear();

            foreach (var scanner in scanners)
            {
                Scanners.Add(scanner.DisplayLabel);
            }

            // The setup hint appears only when no scanner was found and the user has not dismissed
            // it.
            ShowScannerSetupHint = Scanners.Count == 0 && !IsScannerSetupHintDismissed;

            var previous = _selectedScannerInfo;
            // Matches by device identity through IsSameDeviceAs, not by label. For example, if the
            // previously selected device is no longer listed, the lookup gives null and the next
            // line picks the first scanner. An empty list leaves the selection as an empty string.
            _selectedScannerInfo = previous != null
                ? scanners.FirstOrDefault(s => s.IsSameDeviceAs(previous))
                : null;
            _selectedScannerInfo ??= scanners.FirstOrDefault();
            SelectedScanner = _selectedScannerInfo?.DisplayLabel ?? string.Empty;
        }
        catch (Exception ex)
        {
            // After a failure the hint is shown again unless it was dismissed, and the exception
            // text goes into the status.
            ShowScannerSetupHint = !IsScannerSetupHintDismissed;
            StatusMessage = LocalizationService.Instance.Format("SetI.T016", ex.Message);
        }
    }

    [RelayCommand]
    private void DismissScannerSetupHint()
    {
        // Sets the dismissal only on this view model. Later reloads honour it through
        // IsScannerSetupHintDismissed.
        IsScannerSetupHintDismissed = true;
        ShowScannerSetupHint = false;
    }

    [RelayCommand]
    private async Task RefreshScannersAsync()
    {
        StatusMessage = LocalizationService.Instance["SetV.S161"];
        // The first status message stays visible while the reload runs. It is then replaced even
        // if the reload reported an error, so that error text is overwritten.
        await LoadAvailableScannersInternalAsync();
        StatusMessage = LocalizationService.Instance["SetV.S169"];
    }

    [RelayCommand]
    private void OpenScannerGuide()
    {
        try
        {
            // UseShellExecute lets the system open the documentation address with its default
            // handler. Any failure is shown as the status, not thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = LocalizationService.Instance.BuildDocsUrl("getting-started/cai-dat-may-quet"),
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Mở hộp thoại chọn folder mới và lưu đường dẫn lưu trữ mặc định.
    /// </summary>
    [RelayCommand]
    private async Task ChangeStoragePathAsync()
    {
        // The dialog starts in the current storage folder only if that folder still exists.
        // Otherwise it uses an empty initial directory.
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.Instance["SetV.S030"],
            InitialDirectory = Directory.Exists(DefaultStoragePath)
                ? DefaultStoragePath
                : string.Empty
        };

        if (dialog.ShowDialog() == true)
        {
            var selectedPath = dialog.FolderName;
            var validation = StoragePathValidator.Validate(selectedPath, true);
            // An invalid path shows the validator's message as an error and stops before any
            // folder is created or saved.
            if (!validation.IsValid)
            {
                MessageBox.Show(validation.Message, LocalizationService.Instance["SetV.S109"], MessageBoxButton.OK, MessageBoxImage.Error);
                StatusMessage = LocalizationService.Instance["SetV.S174"];
                return;
            }

            // Some paths pass validation but need consent. Anything other than Yes cancels with
            // the same status as an invalid path.
            if (validation.NeedsConfirmation && MessageBox.Show(
                    validation.Message,
                    LocalizationService.Instance["SetV.S143"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                StatusMessage = LocalizationService.Instance["SetV.S174"];
                return;
            }

            try
            {
                // The folder is created before saving, so the stored default points at an existing
                // directory.
                if (!Directory.Exists(selectedPath))
                {
                    Directory.CreateDirectory(selectedPath);
                }

                // The setting is saved before DefaultStoragePath changes. If creating the folder
                // or saving throws, the property keeps its old value and the error goes to the
                // status.
                await _appSettingsService.SetDefaultStoragePathAsync(selectedPath);
                DefaultStoragePath = selectedPath;
                StatusMessage = LocalizationService.Instance.Format("SetI.T017", selectedPath);
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Instance.Format("SetI.T018", ex.Message);
            }
        }
    }

    #endregion Scanner Settings

    #region Storage Analysis

    [RelayCommand]
    private async Task AnalyzeStorageAsync()
    {
        // A second call while an analysis runs returns at once. This includes the re-analysis
        // requested by the cleanup commands.
        if (IsStorageAnalyzing)
        {
            return;
        }

        try
        {
            IsStorageAnalyzing = true;
            StorageAnalysisStatus = LocalizationService.Instance["SetV.S160"];
            StatusMessage = LocalizationService.Instance["SetV.S159"];

            // The four analyzer calls run in order inside one scope, because the suggestions are
            // computed from the overview, the active projects and the deleted projects.
            var (overview, projects, suggestions, deletedProjects) = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var analyzer = scope.ServiceProvider.GetRequiredService<StorageAnalyzerService>();

                var ov = await analyzer.GetStorageOverviewAsync();
                var pi = await analyzer.GetProjectStorageInfosAsync();
                var dp = await analyzer.GetDeletedProjectStorageInfosAsync();
                var sg = await analyzer.GetSuggestionsAsync(ov, pi, dp);

                return (ov, pi, sg, dp);
            });

            // Back on the calling context after the await. The collections are replaced with new
            // instances rather than modified in place.
            StorageOverview = overview;
            ProjectStorageInfos = new ObservableCollection<ProjectStorageInfo>(projects);
            StorageSuggestions = new ObservableCollection<StorageSuggestion>(suggestions);
            ApplyProjectStorageFolders(projects, deletedProjects);

            // The completion time is formatted with the local clock.
            StorageAnalysisStatus = LocalizationService.Instance.Format("SetI.T019", DateTime.Now);
            StatusMessage = LocalizationService.Instance.Format("SetI.T020", overview.TotalUsedFormatted, overview.DiskFreeFormatted);
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T021", ex.Message);
            StorageAnalysisStatus = LocalizationService.Instance.Format("SetI.T022", ex.Message);
        }
        finally
        {
            IsStorageAnalyzing = false;
        }
    }

    [RelayCommand]
    private async Task CleanTempAsync()
    {
        var confirm = System.Windows.MessageBox.Show(
            LocalizationService.Instance["set2.X16"],
            LocalizationService.Instance["SetV.S043"],
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var freed = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var analyzer = scope.ServiceProvider.GetRequiredService<StorageAnalyzerService>();
                return await analyzer.CleanTempAsync();
            });

            // Any non-positive byte count is shown as "0 B". For example, 0 gives "0 B" and 2048
            // goes through FormatBytes.
            var freedFormatted = freed > 0 ? FormatBytes(freed) : "0 B";
            StatusMessage = LocalizationService.Instance.Format("SetI.T023", freedFormatted);

            // The re-analysis writes its own summary to StatusMessage, which replaces the cleanup
            // message. If an analysis is already running, this call returns immediately and the
            // cleanup message stays.
            await AnalyzeStorageAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T024", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CleanLogsAsync()
    {
        var confirm = System.Windows.MessageBox.Show(
            LocalizationService.Instance["set2.X15"],
            LocalizationService.Instance["SetV.S042"],
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var freed = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var analyzer = scope.ServiceProvider.GetRequiredService<StorageAnalyzerService>();
                // Passes a seven-day retention window to CleanOldLogsAsync. How older logs are
                // chosen is decided inside the analyzer.
                return await analyzer.CleanOldLogsAsync(retentionDays: 7);
            });

            var freedFormatted = freed > 0 ? FormatBytes(freed) : "0 B";
            StatusMessage = LocalizationService.Instance.Format("SetI.T025", freedFormatted);

            // Works like the temp cleanup: the refresh overwrites the freed-bytes message unless
            // an analysis is already in progress.
            await AnalyzeStorageAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T026", ex.Message);
        }
    }

    /// <summary>
    /// Chỉ quét thư mục dữ liệu thật trong ổ mạng và cập nhật trạng thái kế bên từng dự án.
    /// Không thay đổi DB hoặc dọn file.
    /// </summary>
    [RelayCommand]
    private async Task ScanProjectStorageFoldersAsync()
    {
        // Prevents overlapping folder scans, and the finally block always clears the flag.
        if (IsScanningProjectStorageFolders)
        {
            return;
        }

        try
        {
            IsScanningProjectStorageFolders = true;
            // Fetches only the active and deleted project storage infos. The overview and
            // suggestions from the last full analysis are left untouched.
            var (active, deleted) = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var analyzer = scope.ServiceProvider.GetRequiredService<StorageAnalyzerService>();
                var a = await analyzer.GetProjectStorageInfosAsync();
                var d = await analyzer.GetDeletedProjectStorageInfosAsync();
                return (a, d);
            });

            ApplyProjectStorageFolders(active, deleted);
            // Status shows ProjectStorageFoldersSummary, which is read after
            // ApplyProjectStorageFolders has processed the new results.
            StatusMessage = ProjectStorageFoldersSummary;
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T027", ex.Message);
        }
        finally
        {
            IsScanningProjectStorageFolders = false;
        }
    }
    #endregion Storage Analysis
}
