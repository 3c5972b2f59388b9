/*
 * Reacts to edits of settings-view properties: each generated On...Changed hook either updates
 * dependent view state or persists the new value through the app settings service, usually without
 * awaiting it. The shared _isLoadingSettings flag stops saves while stored values are being loaded
 * into the properties. Navigation changes refresh the category flags and may start an update check
 * or a storage scan, and search text filters the searchable settings and jumps to the first
 * match's category.
 */
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Windows;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Signing;
using RenreLin.Signing.Abstractions;
using RenreLin.Scanner.Abstractions;
using Velopack;
using Velopack.Sources;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel
{
    // ── Partial change handlers ──────────────────────────────────────────

    partial void OnIncludeOfflineScannersChanged(bool value)
    {
        // While settings are loading, the values come from storage, so writing them back is
        // skipped.
        if (_isLoadingSettings)
        {
            return;
        }

        // The save is not awaited, so the property setter returns at once and never blocks on
        // storage.
        _ = SaveIncludeOfflineScannersAsync(value);
    }

    partial void OnSelectedThemeModeChanged(string value)
    {
        // _isLoadingTheme also blocks this, so setting the theme selection from code does not
        // apply the theme again.
        if (_isLoadingSettings || _isLoadingTheme)
        {
            return;
        }

        // Fire and forget — theme changed from user selection
        _ = ChangeThemeModeAsync(value);
    }

    partial void OnSelectedOperationModeChanged(string value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        // This compares the displayed label with the current localized text, so it is true only
        // for that one option label.
        IsCentralizedMode = value == LocalizationService.Instance["SetV.S118"];
        SaveOperationModeAsync(value);
    }

    partial void OnSelectedScannerChanged(string? value)
    {
        // A null, empty or whitespace selection clears the cached scanner info.
        if (string.IsNullOrWhiteSpace(value))
        {
            _selectedScannerInfo = null;
            return;
        }

        // The match is made on display label or name, ignoring case; if nothing matches, the
        // previous scanner info is kept rather than cleared.
        _selectedScannerInfo = _scannerInfos.FirstOrDefault(s =>
            string.Equals(s.DisplayLabel, value, StringComparison.OrdinalIgnoreCase)
            || string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase))
            ?? _selectedScannerInfo;
    }

    partial void OnIsAutoDeskewEnabledChanged(bool value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        // The value is stored as lowercase "true" or "false" text; the task is discarded, so a
        // failure goes unobserved here.
        _ = _appSettingsService.SetValueAsync("Scanner:AutoDeskew", value ? "true" : "false", category: "Scanner", description: LocalizationService.Instance["SetV.S125"]);
    }

    partial void OnIsAutoCropEnabledChanged(bool value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        _ = _appSettingsService.SetValueAsync("Scanner:AutoCrop", value ? "true" : "false", category: "Scanner", description: LocalizationService.Instance["SetV.S124"]);
    }

    partial void OnIsBlankPageRemovalEnabledChanged(bool value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        _ = _appSettingsService.SetValueAsync("Scanner:BlankPageRemoval", value ? "true" : "false", category: "Scanner", description: LocalizationService.Instance["SetV.S072"]);
    }

    partial void OnSelectedOcrEngineChanged(string value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        SaveOcrEngineAsync(value);
    }

    partial void OnOcrConfidenceThresholdChanged(int value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        SaveOcrConfidenceThresholdAsync(value);
    }

    partial void OnSelectedExtractionModeChanged(string value)
    {
        // This runs before the loading guard so that the AI panels follow the selection even while
        // settings are loading.
        UpdateAiConfigVisibility();

        if (_isLoadingSettings)
        {
            return;
        }

        // Lưu mã chế độ (như LoadSettingsAsync đọc lại và ExtractionEngineRegistry dùng), không lưu nhãn hiển thị
        var loc = LocalizationService.Instance;
        // It maps the localized label to a stored mode id; for example, a label equal to
        // loc["SetV.S007"] stores "LocalOllama", and any label that is not recognized stores
        // "Auto".
        var modeId = value == loc["SetV.S049"] ? "Gemini"
            : value == loc["SetV.S007"] ? "LocalOllama"
            : value == loc["SetV.S121"] ? "SAD-KIE"
            : value == loc["SetV.S009"] ? "LocalAI"
            : value == loc["SetV.S008"] ? "ServerCloud"
            : "Auto";

        // The save runs on a thread-pool thread and swallows exceptions, so a failed write leaves
        // the UI selection as it is, with no report.
        _ = Task.Run(async () =>
        {
            try
            {
                await _appSettingsService.SetValueAsync(
                    "ExtractionEngineMode",
                    modeId).ConfigureAwait(false);
            }
            catch
            {
                // Silent — chế độ trích xuất không ảnh hưởng đến UI chính
            }
        });
    }

    partial void OnSelectedNavCategoryChanged(string? value)
    {
        // These three categories redirect to General; the reassignment re-enters this handler with
        // "General", which raises the notifications, so returning here avoids doing it twice.
        if (value == "Signing" || value == "Sync" || value == "Backup")
        {
            SelectedNavCategory = "General";
            return;
        }

        // Cập nhật trạng thái IsVisible cho các category mới
        OnPropertyChanged(nameof(IsGeneralCategory));
        OnPropertyChanged(nameof(IsScannerCategory));
        OnPropertyChanged(nameof(IsOcrAiCategory));
        OnPropertyChanged(nameof(IsStorageCategory));
        OnPropertyChanged(nameof(IsSigningCategory));
        OnPropertyChanged(nameof(IsSyncCategory));
        OnPropertyChanged(nameof(IsLicenseCategory));
        OnPropertyChanged(nameof(IsUpdateCategory));
        OnPropertyChanged(nameof(IsBackupCategory));
        OnPropertyChanged(nameof(IsAboutCategory));

        // Going to Update starts one silent check; the two flags prevent another check while one
        // is running or after one has finished.
        if (string.Equals(value, "Update", StringComparison.OrdinalIgnoreCase)
            && !IsCheckingForUpdates
            && !HasCheckedForUpdates)
        {
            _ = CheckForUpdatesSilentlyAsync();
        }

        // Going to Storage starts a folder scan unless a scan or an analysis is already running,
        // so unlike the update check it repeats on later visits.
        if (string.Equals(value, "Storage", StringComparison.OrdinalIgnoreCase)
            && !IsScanningProjectStorageFolders
            && !IsStorageAnalyzing)
        {
            _ = ScanProjectStorageFoldersAsync();
        }
    }

    partial void OnSearchSettingsTextChanged(string? value)
    {
        // A null query becomes empty, and a blank query shows the quick suggestions instead of
        // results.
        var query = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(query))
        {
            ShowQuickSuggestions();
            return;
        }

        // The diacritic-free copy is checked only against Keywords; titles, descriptions and
        // category names are matched with the original query.
        var normalizedQuery = RemoveVietnameseDiacritics(query);
        var matches = AllSearchableSettings.Where(s =>
            s.Title.ToLowerInvariant().Contains(query)
            || s.Description.ToLowerInvariant().Contains(query)
            || s.Keywords.Contains(query)
            || s.Keywords.Contains(normalizedQuery)
            || s.CategoryName.ToLowerInvariant().Contains(query))
            .ToList();

        SearchResults.Clear();
        foreach (var match in matches)
        {
            SearchResults.Add(match);
        }

        HasNoSearchResults = matches.Count == 0;
        SearchResultsHeader = matches.Count > 0
            ? LocalizationService.Instance.Format("SetI.T001", matches.Count)
            : LocalizationService.Instance["SetV.S066"];

        SearchResultsCountText = matches.Count > 0
            ? LocalizationService.Instance.Format("SetI.T002", matches.Count)
            : string.Empty;

        // With matches, the first result is preselected at index 0; with none, the index is -1 and
        // the selected result is null.
        SelectedSearchIndex = matches.Count > 0 ? 0 : -1;
        SelectedSearchResult = matches.FirstOrDefault();
        IsSearchOpen = true;

        // Focus automatically jumps directly onto the first match setting screen
        var firstMatch = matches.FirstOrDefault();
        // The category is switched only when it differs, so the navigation handler and its scan or
        // update side effects do not run again for no reason.
        if (firstMatch != null && !string.Equals(SelectedNavCategory, firstMatch.CategoryKey, StringComparison.OrdinalIgnoreCase))
        {
            SelectedNavCategory = firstMatch.CategoryKey;
        }
    }

    partial void OnGeminiApiKeyChanged(string value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        // Each change writes the key right away on a background task and ignores errors; rapid
        // edits cause one write per change, with no ordering between the writes.
        _ = Task.Run(async () =>
        {
            try
            {
                await _appSettingsService.SetValueAsync("GeminiApiKey", value).ConfigureAwait(false);
            }
            catch
            {
                // Silent — Gemini config không ảnh hưởng UI chính
            }
        });
    }

    partial void OnSelectedGeminiModelChanged(string value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _appSettingsService.SetValueAsync("GeminiModel", value).ConfigureAwait(false);
            }
            catch
            {
                // Silent — Gemini config không ảnh hưởng UI chính
            }
        });
    }

    partial void OnOllamaServerUrlChanged(string value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The Ollama URL is saved under the generic ExtractionServerUrl key, just as the
                // model is saved under ExtractionServerModel.
                await _appSettingsService.SetValueAsync("ExtractionServerUrl", value).ConfigureAwait(false);
            }
            catch
            {
                // Silent — Ollama config không ảnh hưởng UI chính
            }
        });
    }

    partial void OnSelectedOllamaModelChanged(string value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _appSettingsService.SetValueAsync("ExtractionServerModel", value).ConfigureAwait(false);
            }
            catch
            {
                // Silent — Ollama config không ảnh hưởng UI chính
            }
        });
    }
}
