/*
 * Settings view model that connects injected services to WPF-bound state. The constructor stores
 * the services and supplies default instances for two optional ones. It subscribes to sync,
 * license, update-download, language and network events so bound values follow outside changes.
 * Computed properties derive update badges and the visible settings category from observable
 * state. A search popup lists settings, moves a wrapping keyboard selection, and switches the
 * category when a result is chosen. Commands apply, cancel or reset settings and report the
 * outcome through StatusMessage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using RenreLin.Application.Services;
using RenreLin.Application.Extraction.Engines;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Scanner.Abstractions;
using RenreLin.Infrastructure.Ocr;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using RenreLin.License;
using LicenseManager = RenreLin.License.LicenseManager;
using RenreLin.Sync.Interfaces;
using RenreLin.Sync.Models;
using RenreLin.Services;
using RenreLin.Shared;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The engine and local AI manager may stay null. The package and UI scale services are
    /// replaced by new instances when missing, so those two fields are never null after
    /// construction.
    /// </summary>
    public SettingsViewModel(
        LicenseManager licenseManager,
        BackupService backupService,
        IAppSettingsService appSettingsService,
        ScannerService scannerService,
        ISyncService syncService,
        ThemeService themeService,
        RenreLin.Services.UpdateService updateService,
        IServiceScopeFactory scopeFactory,
        RenreLin.Application.Extraction.Engines.GeminiExtractionEngine? geminiEngine = null,
        RenreLin.Application.Extraction.Engines.LocalAiManager? localAiManager = null,
        RenreLin.Application.Services.PaddlePackageService? paddlePackageService = null,
        RenreLin.Services.UiScaleService? uiScaleService = null)
    {
        _licenseManager = licenseManager;
        _backupService = backupService;
        _appSettingsService = appSettingsService;
        _scannerService = scannerService;
        _syncService = syncService;
        _themeService = themeService;
        _updateService = updateService;
        _scopeFactory = scopeFactory;
        _geminiEngine = geminiEngine;
        _localAiManager = localAiManager;
        _paddlePackageService = paddlePackageService ?? new RenreLin.Application.Services.PaddlePackageService();
        _uiScaleService = uiScaleService ?? new RenreLin.Services.UiScaleService(appSettingsService);

        // The database path is read once here and is not refreshed later.
        _databasePath = AppPaths.DatabasePath;

        _syncService.StatusChanged += OnSyncStatusChanged;

        // Marshals to the UI thread only when needed: a call from another thread is queued with
        // BeginInvoke, while a call on the UI thread, or one with no Application, runs
        // LoadLicenseInfo at once.
        _licenseManager.LicenseChanged += (_, _) =>
        {
            var dispatcherApp = System.Windows.Application.Current;
            if (dispatcherApp != null && !dispatcherApp.Dispatcher.CheckAccess())
                dispatcherApp.Dispatcher.BeginInvoke(LoadLicenseInfo);
            else
                LoadLicenseInfo();
        };

        _updateService.DownloadProgressChanged += (_, progress) =>
        {
            UpdateDownloadProgress = progress;
        };

        
        // Re-syncs the language flags and license text, then replaces each default status text
        // only when it still equals the placeholder in its localized or English form. A real
        // status is never overwritten: StorageAnalysisStatus "Not analyzed" gets the new
        // language's text, but any other value is kept.
        LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            SelectedLanguage = LocalizationService.Instance.CurrentLanguage;
            IsVietnameseLanguageSelected = LocalizationService.Instance.IsVietnamese;
            IsEnglishLanguageSelected = LocalizationService.Instance.IsEnglish;
            
            LoadLicenseInfo();
            if (UpdateStatusDescription == LocalizationService.Instance["SetV.S052"] || UpdateStatusDescription == "System is ready to check for updates.")
            {
                UpdateStatusDescription = Loc["License.SystemReadyUpdate"];
            }
            if (StorageAnalysisStatus == LocalizationService.Instance["SetV.S025"] || StorageAnalysisStatus == "Not analyzed")
            {
                StorageAnalysisStatus = Loc["License.NotAnalyzed"];
            }
            foreach (ProjectStorageFolderItem folder in ProjectStorageFolders)
            {
                folder.RefreshLocalization();
            }
            UpdateProjectStorageFoldersSummary();
            if (ServerConnectionStatusText == LocalizationService.Instance["SetV.S024"] || ServerConnectionStatusText == "Not connected")
            {
                ServerConnectionStatusText = Loc["License.NotConnected"];
            }
            // The badge texts read IsEnglish directly and raise no change events of their own, so
            // they are notified explicitly after a language switch.
            NotifyUpdateUxPropertiesChanged();
            // Raising Loc makes bindings that go through its indexer re-read every localized
            // string.
            OnPropertyChanged(nameof(Loc));
        };

        // Runs after the event subscriptions so license fields are filled once at construction.
        LoadLicenseInfo();

        // Khởi tạo theo dõi mạng Internet Real-time
        try
        {
            // Reads the starting value, then tracks changes. Any exception from the network API is
            // swallowed so that construction still succeeds.
            _isInternetAvailable = NetworkInterface.GetIsNetworkAvailable();
            // The system raises this event off the UI thread. The handler invokes the dispatcher
            // synchronously, and the null-conditional calls skip the update once the application
            // or its dispatcher is gone.
            NetworkChange.NetworkAvailabilityChanged += (s, e) =>
            {
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    IsInternetAvailable = e.IsAvailable;
                });
            };
        }
        catch { }
    }

    // ==========================================
    // UPDATE UX CLARITY PROPERTIES
    // ==========================================

    public bool IsUpToDate => HasCheckedForUpdates && !IsUpdateAvailable && !HasPendingRelease && !IsCheckingForUpdates;

    /// <summary>
    /// False when notes are blank or equal the no-notes placeholder in either language. The
    /// comparison is trimmed and case-insensitive, so "  no change notes. " counts as no notes.
    /// </summary>
    public bool HasReleaseNotes =>
        IsUpdateAvailable &&
        !string.IsNullOrWhiteSpace(ReleaseNotesText) &&
        !string.Equals(ReleaseNotesText.Trim(), LocalizationService.Instance["SetV.S061"], StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(ReleaseNotesText.Trim(), "No change notes.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty text when no update is available, which gives the tab no badge label.
    /// </summary>
    public string UpdateTabBadgeText
    {
        get
        {
            if (!IsUpdateAvailable) return string.Empty;
            return LocalizationService.Instance.IsEnglish ? "New" : "Mới";
        }
    }

    public string UpdatePriorityBadgeText
    {
        get
        {
            if (IsMandatoryUpdate)
            {
                return LocalizationService.Instance.IsEnglish ? "Mandatory update" : "Bắt buộc cập nhật";
            }
            return LocalizationService.Instance.IsEnglish ? "Recommended update" : "Khuyến nghị cập nhật";
        }
    }

    /// <summary>
    /// Returns a hex color string for the view: red for a mandatory update, blue otherwise.
    /// </summary>
    public string UpdatePriorityBadgeBrush => IsMandatoryUpdate ? "#EF4444" : "#3B82F6";

    public string UpdateReleaseNotesHeaderText => LocalizationService.Instance.IsEnglish ? "What's new:" : "Nội dung cập nhật:";

    /// <summary>
    /// These properties are computed and raise nothing themselves, so this must be called whenever
    /// any of their inputs change.
    /// </summary>
    private void NotifyUpdateUxPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsUpToDate));
        OnPropertyChanged(nameof(HasReleaseNotes));
        OnPropertyChanged(nameof(UpdateTabBadgeText));
        OnPropertyChanged(nameof(UpdatePriorityBadgeText));
        OnPropertyChanged(nameof(UpdatePriorityBadgeBrush));
        OnPropertyChanged(nameof(UpdateReleaseNotesHeaderText));
    }

    public LocalizationService Loc => LocalizationService.Instance;

    public bool CanUsePaddlePackage => !IsPaddlePackageBusy;

    /// <summary>
    /// The flag is flipped first because the label and the visibility both read its new value.
    /// </summary>
    [RelayCommand]
    private void ToggleAdvancedAiConfig()
    {
        ShowAdvancedAiConfig = !ShowAdvancedAiConfig;
        AdvancedAiToggleText = ShowAdvancedAiConfig ? LocalizationService.Instance["SetV.S191"] : LocalizationService.Instance["SetV.S115"];
        UpdateAiConfigVisibility();
    }

    /// <summary>
    /// A null mode is treated as empty. The advanced toggle shows both panels. Otherwise each panel
    /// appears on a case-insensitive substring match, so "gemini-flash" shows only the Gemini
    /// panel.
    /// </summary>
    private void UpdateAiConfigVisibility()
    {
        string mode = SelectedExtractionMode ?? string.Empty;
        IsGeminiConfigVisible = ShowAdvancedAiConfig || mode.Contains("Gemini", StringComparison.OrdinalIgnoreCase);
        IsOllamaConfigVisible = ShowAdvancedAiConfig || mode.Contains("Ollama", StringComparison.OrdinalIgnoreCase);
    }

    // Chuyên mục Cài đặt Boolean Helpers (chỉ hiện chuyên mục đang chọn)
    public bool IsGeneralCategory => string.Equals(SelectedNavCategory, "General", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exactly one of these is true when SelectedNavCategory matches a key, ignoring case. Any
    /// other value leaves all of them false.
    /// </summary>
    public bool IsScannerCategory => string.Equals(SelectedNavCategory, "Scanner", StringComparison.OrdinalIgnoreCase);
    public bool IsOcrAiCategory => string.Equals(SelectedNavCategory, "OcrAi", StringComparison.OrdinalIgnoreCase);
    public bool IsStorageCategory => string.Equals(SelectedNavCategory, "Storage", StringComparison.OrdinalIgnoreCase);
    public bool IsSigningCategory => string.Equals(SelectedNavCategory, "Signing", StringComparison.OrdinalIgnoreCase);
    public bool IsSyncCategory => string.Equals(SelectedNavCategory, "Sync", StringComparison.OrdinalIgnoreCase);
    public bool IsLicenseCategory => string.Equals(SelectedNavCategory, "License", StringComparison.OrdinalIgnoreCase);
    public bool IsUpdateCategory => string.Equals(SelectedNavCategory, "Update", StringComparison.OrdinalIgnoreCase);
    public bool IsBackupCategory => string.Equals(SelectedNavCategory, "Backup", StringComparison.OrdinalIgnoreCase);
    public bool IsAboutCategory => string.Equals(SelectedNavCategory, "About", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the first five items, in list order, whose category is one of five keys. If none
    /// match, SelectedSearchResult becomes null while the index stays 0.
    /// </summary>
    public void ShowQuickSuggestions()
    {
        SearchResults.Clear();
        var topSettings = AllSearchableSettings
            .Where(s => s.CategoryKey == "General" || s.CategoryKey == "Scanner" || s.CategoryKey == "OcrAi" || s.CategoryKey == "Storage" || s.CategoryKey == "License")
            .Take(5);
            
        foreach (var setting in topSettings)
        {
            SearchResults.Add(setting);
        }
        
        SearchResultsHeader = LocalizationService.Instance["SetV.S050"];
        SearchResultsCountText = LocalizationService.Instance["SetV.S005"];
        HasNoSearchResults = false;
        SelectedSearchIndex = 0;
        SelectedSearchResult = SearchResults.FirstOrDefault();
        IsSearchOpen = true;
    }

    /// <summary>
    /// Whitespace-only text shows suggestions. Otherwise the text-change handler is re-run to
    /// rebuild the results for the current query.
    /// </summary>
    public void OpenSearchOrSuggestions()
    {
        if (string.IsNullOrWhiteSpace(SearchSettingsText))
        {
            ShowQuickSuggestions();
        }
        else
        {
            OnSearchSettingsTextChanged(SearchSettingsText);
        }
    }

    [RelayCommand]
    public void MoveSearchSelection(int offset)
    {
        if (SearchResults.Count == 0) return;
        // Steps past either end wrap around only once. With 3 results, index 2 plus 1 gives 0, and
        // index 0 minus 1 gives 2. Index 0 plus 5 gives 5, which is at least 3, so it becomes 0
        // rather than 2.
        int newIndex = SelectedSearchIndex + offset;

        if (newIndex < 0)
            newIndex = SearchResults.Count - 1;
        else if (newIndex >= SearchResults.Count)
            newIndex = 0;

        SelectedSearchIndex = newIndex;
        SelectedSearchResult = SearchResults[newIndex];
    }

    [RelayCommand]
    public void ConfirmSearchSelection()
    {
        // Prefers the highlighted item and falls back to the index when that item is null.
        if (SelectedSearchResult != null)
        {
            SelectSearchResult(SelectedSearchResult);
        }
        else if (SelectedSearchIndex >= 0 && SelectedSearchIndex < SearchResults.Count)
        {
            SelectSearchResult(SearchResults[SelectedSearchIndex]);
        }
    }

    [RelayCommand]
    private void SelectSearchResult(SettingSearchItem item)
    {
        if (item == null) return;
        // The category is set directly, so the redirect in SelectNavCategory does not apply to
        // search results. Clearing the text and the list afterwards closes the popup in an empty
        // state.
        SelectedNavCategory = item.CategoryKey;
        IsSearchOpen = false;
        SearchSettingsText = string.Empty;
        SearchResults.Clear();
    }

    [RelayCommand]
    private void CloseSearch()
    {
        IsSearchOpen = false;
    }

    private static string RemoveVietnameseDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // FormD splits base letters from combining marks. The marks are dropped and the rest is
        // recomposed. The letters đ and Đ do not decompose, so they are swapped separately: "Cài
        // đặt" becomes "Cai dat".
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        string result = sb.ToString().Normalize(NormalizationForm.FormC);
        return result.Replace('đ', 'd').Replace('Đ', 'D');
    }

    [RelayCommand]
    public void SelectNavCategory(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return;
        // These three categories redirect to General instead of opening. Blank input is ignored,
        // and any other string is accepted as is, including unknown keys.
        if (category == "Signing" ||
            category == "Sync" ||
            category == "Backup")
        {
            SelectedNavCategory = "General";
            return;
        }
        SelectedNavCategory = category;
    }

    [RelayCommand]
    private void OpenContactUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // Shell execution opens the URL with the system's default handler. Any failure is
            // shown through StatusMessage instead of being thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        var confirm = System.Windows.MessageBox.Show(
            LocalizationService.Instance["SetV.S013"],
            LocalizationService.Instance["SetV.S059"],
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        // Only an explicit Yes continues. The values below are assigned to properties only, and
        // nothing in this method saves them.
        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        SelectedThemeMode = LocalizationService.Instance["SetV.S123"];
        SelectedLanguage = "vi-VN";
        LicenseServerUrl = "https://licensing.example/admin";

        StatusMessage = LocalizationService.Instance["SetV.S175"];
    }

    [RelayCommand]
    private async Task ApplySettingsAsync()
    {
        StatusMessage = LocalizationService.Instance["SetV.S165"];
        try
        {
            // Each section is saved when its category is open or its feature is enabled. The first
            // exception skips any later save and is formatted into StatusMessage.
            if (IsSigningCategory || IsDigitalSigningEnabled)
            {
                await SaveDigitalSignatureSettingsAsync();
            }

            if (IsBackupCategory || IsAutoBackupEnabled)
            {
                await SaveAutoBackupSettingsAsync();
            }

            StatusMessage = LocalizationService.Instance["SetV.S194"];
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("SetI.T003", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CancelChangesAsync()
    {
        // Reloads the stored settings over any unsaved edits before reporting the outcome.
        await LoadSettingsAsync();
        StatusMessage = LocalizationService.Instance["SetV.S171"];
    }

    /// <summary>
    /// Fixed list of signing provider names offered to the view as choices.
    /// </summary>
    public ObservableCollection<string> AvailableSigningProviders { get; } = new()
    {
        "VNPT SmartCA", "Viettel CA", "FPT CA", "BKAV eCA"
    };
}
