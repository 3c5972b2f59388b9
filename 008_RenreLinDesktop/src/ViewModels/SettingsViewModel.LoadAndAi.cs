/*
 * Loads stored settings into the settings view model's bindable properties, and implements the
 * commands for testing Gemini, checking and pulling Ollama models, and editing the
 * digital-signature configuration. LoadSettingsAsync reads each key through _appSettingsService
 * one after another, maps stored tokens onto display strings, and then starts several tasks
 * without awaiting them: the project-folder scan, the license refresh, the update check, the
 * signing-provider sync and the signing status report. _isLoadingSettings, _isLoadingTheme and
 * _isLoadingUiScale are raised while values are assigned and cleared in finally blocks, even if a
 * read throws. Digital-signature values are stored under per-provider keys built by
 * ResolveProviderKey, so loading and saving use the same display-name-to-key mapping to find each
 * other's values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.License;
using RenreLin.Persistence.Repositories;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;
using RenreLin.Application.Extraction;
using RenreLin.Application.Extraction.Engines;
using RenreLin.Barcode;
using RenreLin.Infrastructure;

namespace RenreLin.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Each read is awaited in turn, so properties change in the order written below. There is
        /// no catch here, so an exception from any awaited read ends the load at that point and
        /// leaves later properties at their previous values.
        /// </summary>
        public async Task LoadSettingsAsync()
        {
            // Cleared in the finally block at the end, so it is false again after both a completed
            // and a failed load.
            _isLoadingSettings = true;
            try
            {
                // Load Storage Settings
                var path = await _appSettingsService.GetDefaultStoragePathAsync();
                DefaultStoragePath = path;

                // Load Scanner Settings
                var protocol = await _appSettingsService.GetValueAsync("ScannerConnectionProtocol") ?? "All";
                // Only the three exact, case-sensitive tokens are kept. Anything else becomes the
                // localized entry, including the "All" default used when the key is missing. For
                // example, a stored "twain" in lowercase falls to that entry.
                SelectedConnectionProtocol = protocol switch
                {
                    "TWAIN" => "TWAIN",
                    "WIA" => "WIA",
                    "ISIS" => "ISIS",
                    _ => LocalizationService.Instance["SetV.S117"]
                };

                var includeOffline = await _appSettingsService.GetValueAsync("ScannerIncludeOfflineDevices");
                // Only a stored "true", in any letter case, enables this. A missing key (null) or
                // any other text gives false.
                IncludeOfflineScanners = string.Equals(includeOffline, "true", StringComparison.OrdinalIgnoreCase);

                // Load Scanner Post-Processing AI parameters
                var deskew = await _appSettingsService.GetValueAsync("Scanner:AutoDeskew") ?? "true";
                // This uses the opposite rule from the offline flag. The option is on unless the
                // stored text is exactly "false", so a missing key, "False" or "no" all leave it
                // enabled.
                IsAutoDeskewEnabled = deskew != "false";

                var crop = await _appSettingsService.GetValueAsync("Scanner:AutoCrop") ?? "true";
                IsAutoCropEnabled = crop != "false";

                var blank = await _appSettingsService.GetValueAsync("Scanner:BlankPageRemoval") ?? "true";
                IsBlankPageRemovalEnabled = blank != "false";

                // Load Extraction (AI Engine) Settings
                var ocrEngineType = await _appSettingsService.GetValueAsync("OcrEngineType") ?? "Tesseract";

                // PaddleOCR is chosen in two cases: it was stored and the OcrPaddle feature is
                // allowed, or basic OCR is not allowed but Paddle is. Every other case falls back
                // to Tesseract, including when neither feature is allowed. For example, a stored
                // "PaddleOCR" without the Paddle feature shows Tesseract.
                var tesseractAllowed = _licenseManager.IsFeatureAllowed("OcrBasic");
                var paddleAllowed = _licenseManager.IsFeatureAllowed("OcrPaddle");
                if (ocrEngineType == "PaddleOCR" && paddleAllowed)
                    SelectedOcrEngine = "PaddleOCR (Local Service)";
                else if (!tesseractAllowed && paddleAllowed)
                    SelectedOcrEngine = "PaddleOCR (Local Service)";
                else
                    SelectedOcrEngine = "Tesseract OCR (Local)";
                RefreshPaddlePackageStatus();

                var confidenceStr = await _appSettingsService.GetValueAsync("OcrConfidenceThreshold") ?? "80";
                // A non-numeric value such as "high" falls back to 80. A numeric value is not
                // range-checked here, so "150" is assigned as 150.
                if (int.TryParse(confidenceStr, out int confidence))
                    OcrConfidenceThreshold = confidence;
                else
                    OcrConfidenceThreshold = 80;

                // Load Hardware Profile Details
                LoadHardwareProfile();

                // AI Extraction Engine
                var extractionMode = await _appSettingsService.GetValueAsync("ExtractionEngineMode") ?? LocalizationService.Instance["SetV.S126"];
                // The stored value may already be one of the display strings, including the
                // localized default used for a missing key. Only when it is not in
                // ExtractionModeOptions is it treated as an internal token and mapped, with
                // unknown tokens going to the default entry.
                if (ExtractionModeOptions.Contains(extractionMode))
                {
                    SelectedExtractionMode = extractionMode;
                }
                else
                {
                    SelectedExtractionMode = extractionMode switch
                    {
                        "Gemini" => LocalizationService.Instance["SetV.S049"],
                        "LocalOllama" => LocalizationService.Instance["SetV.S007"],
                        "SAD-KIE" => LocalizationService.Instance["SetV.S121"],
                        "LocalAI" => LocalizationService.Instance["SetV.S009"],
                        "ServerCloud" => LocalizationService.Instance["SetV.S008"],
                        _ => LocalizationService.Instance["SetV.S126"]
                    };
                }
                // Runs after the mode is assigned, so it sees the newly selected mode.
                UpdateAiConfigVisibility();

                // AI Configurations
                var geminiKey = await _appSettingsService.GetValueAsync("GeminiApiKey");
                GeminiApiKey = geminiKey ?? string.Empty;

                var geminiModel = await _appSettingsService.GetValueAsync("GeminiModel") ?? "gemini-2.5-flash-lite";
                // A stored model name that is not in GeminiModels is ignored, and
                // SelectedGeminiModel keeps whatever value it already had.
                if (GeminiModels.Contains(geminiModel))
                {
                    SelectedGeminiModel = geminiModel;
                }

                var ollamaUrl = await _appSettingsService.GetValueAsync("ExtractionServerUrl");
                OllamaServerUrl = ollamaUrl ?? "http://localhost:11434";

                var ollamaModel = await _appSettingsService.GetValueAsync("ExtractionServerModel") ?? "qwen2.5:1.5b";
                // A stored model missing from the list is inserted at the front, so the selection
                // below matches an item before any status check runs. A stored blank name is still
                // assigned but is not inserted.
                if (!string.IsNullOrWhiteSpace(ollamaModel) && !OllamaInstalledModels.Contains(ollamaModel))
                {
                    OllamaInstalledModels.Insert(0, ollamaModel);
                }
                SelectedOllamaModel = ollamaModel;

                // Operation Mode
                var opMode = await _appSettingsService.GetValueAsync("OperationMode") ?? "Standalone";
                // Only the exact token "Centralized" selects centralized mode. Any other value,
                // including the "Standalone" default, shows the standalone entry.
                SelectedOperationMode = opMode == "Centralized" ? LocalizationService.Instance["SetV.S118"] : LocalizationService.Instance["SetV.S189"];
                IsCentralizedMode = opMode == "Centralized";

                // Server Connection Settings
                var serverUrl = await _appSettingsService.GetValueAsync("ServerUrl");
                ServerUrl = serverUrl ?? "http://localhost:5000";

                var apiKey = await _appSettingsService.GetValueAsync("ApiKey");
                ApiKey = apiKey ?? string.Empty;

                var workstationName = await _appSettingsService.GetValueAsync("WorkstationName");
                WorkstationName = workstationName ?? System.Environment.MachineName;

                // Sync Status
                PendingSyncCount = _syncService.PendingSyncCount;

                // The connection check is awaited only in centralized mode, so a standalone load
                // makes no server request here.
                if (IsCentralizedMode)
                {
                    await CheckServerConnectionInternalAsync();
                }

                // Load Appearance Theme Settings
                _isLoadingTheme = true;
                try
                {
                    var mode = await _themeService.GetCurrentThemeModeAsync();
                    SelectedThemeMode = mode switch
                    {
                        AppThemeMode.Light => LocalizationService.Instance["SetV.S103"],
                        AppThemeMode.System => LocalizationService.Instance["SetV.S128"],
                        _ => LocalizationService.Instance["SetV.S123"]
                    };
                    UpdateThemeSelectionState(mode);
                }
                finally
                {
                    _isLoadingTheme = false;
                }

                // Same pattern as the theme block, so a failed scale load still clears the flag
                // before the exception leaves the method.
                _isLoadingUiScale = true;
                try
                {
                    var scale = await _uiScaleService.LoadAsync();
                    UpdateUiScaleSelectionState(scale);
                }
                finally
                {
                    _isLoadingUiScale = false;
                }

                // Refresh Scanner devices if in Scanner tab or General tab
                if (IsScannerCategory)
                {
                    await LoadAvailableScannersInternalAsync();
                }

                // Once folders have been scanned, every later load rescans them even outside the
                // storage category. The task is not awaited, so its exceptions are not observed
                // here.
                if (IsStorageCategory || _projectStorageFoldersScanned)
                {
                    _ = ScanProjectStorageFoldersAsync();
                }

                // Load License Server settings (v5.1.0)
                LicenseServerUrl = "https://license-server.example/admin"; // Default to online admin server
                var channel = await _appSettingsService.GetValueAsync("ReleaseChannel");
                // For example, " Beta " becomes "beta", and a missing or blank value becomes
                // "stable". The backing field is written directly, so the change notification is
                // raised by hand on the next line.
                _releaseChannel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();
                OnPropertyChanged(nameof(ReleaseChannel));
                CurrentAppVersion = UpdateService.GetCurrentAppVersion();

                // Load Digital Signature Settings
                await LoadDigitalSignatureSettingsAsync();

                // Load Auto-Backup Settings
                await LoadAutoBackupSettingsAsync();

                // Auto-refresh expiration date, remaining days, and device limits from online server in background
                if (CanRefreshOnlineLicense)
                {
                    // Started without awaiting, like the update check below. The finally block can
                    // clear _isLoadingSettings before either of them finishes.
                    _ = SyncOnlineLicenseSilentlyAsync();
                }

                // Silently check for software updates in background
                _ = CheckForUpdatesSilentlyAsync();
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Fills the hardware text properties from the current profile. Any exception is swallowed,
        /// so texts assigned before a failure keep their new values and the rest keep their old
        /// ones.
        /// </summary>
        private void LoadHardwareProfile()
        {
            try
            {
                var profile = HardwareProfiler.GetCurrentProfile();
                CpuCoresText = LocalizationService.Instance.Format("SetI.T004", profile.CpuCores);
                PhysicalRamText = $"{profile.TotalPhysicalRamGb:F1} GB";
                AvailableRamText = $"{profile.AvailableRamGb:F1} GB";
                GpuDirectMlText = profile.GpuDescription;

                // Only two tiers have their own entries; every other tier maps to the default
                // entry.
                RecommendedTierText = profile.RecommendedTier switch
                {
                    ExtractionTier.Tier3_Privacy => LocalizationService.Instance["SetV.S006"],
                    ExtractionTier.Tier4_Cloud => LocalizationService.Instance["SetV.S008"],
                    _ => LocalizationService.Instance["SetV.S122"]
                };
            }
            catch (Exception)
            {
                // Ignore profiler errors
            }
        }

        /// <summary>
        /// Runs the configured engine's connection test against the entered key and selected model,
        /// and shows the result.
        /// </summary>
        [RelayCommand]
        private async Task TestGeminiConnectionAsync()
        {
            // A blank key returns before IsTestingGeminiConnection is raised, so the busy state
            // never shows for this case.
            if (string.IsNullOrWhiteSpace(GeminiApiKey))
            {
                GeminiTestResultText = LocalizationService.Instance["SetV.S132"];
                IsGeminiTestSuccess = false;
                return;
            }

            IsTestingGeminiConnection = true;
            GeminiTestResultText = LocalizationService.Instance["SetV.S151"];

            try
            {
                if (_geminiEngine != null)
                {
                    var (success, message) = await _geminiEngine.TestConnectionAsync(GeminiApiKey, SelectedGeminiModel);
                    IsGeminiTestSuccess = success;
                    // The engine's own message is preferred. Generic success or failure text is
                    // used only when the engine returns a null message.
                    GeminiTestResultText = message ?? (success ? LocalizationService.Instance["SetV.S069"] : LocalizationService.Instance["SetV.S070"]);
                }
                else
                {
                    GeminiTestResultText = LocalizationService.Instance["SetV.S045"];
                    IsGeminiTestSuccess = false;
                }
            }
            catch (Exception ex)
            {
                IsGeminiTestSuccess = false;
                GeminiTestResultText = LocalizationService.Instance.Format("SetI.T005", ex.Message);
            }
            finally
            {
                // Cleared in finally, so the busy flag drops after a success, a reported failure
                // or an exception.
                IsTestingGeminiConnection = false;
            }
        }

        /// <summary>
        /// Does nothing when _localAiManager is null, and leaves the status text unchanged.
        /// </summary>
        [RelayCommand]
        private async Task CheckOllamaStatusAsync()
        {
            if (_localAiManager == null)
                return;

            OllamaStatusText = LocalizationService.Instance["SetV.S155"];
            var (isRunning, models, messageText) = await _localAiManager.CheckOllamaStatusAsync(OllamaServerUrl);
            IsOllamaRunning = isRunning;

            if (isRunning)
            {
                OllamaStatusText = LocalizationService.Instance.Format("SetI.T006", models.Count);
                // The list is replaced with the installed models. A name inserted by
                // LoadSettingsAsync disappears if it is not installed; the check below then moves
                // the selection to the first installed model.
                OllamaInstalledModels.Clear();
                foreach (var m in models)
                {
                    OllamaInstalledModels.Add(m.Name);
                }

                if (OllamaInstalledModels.Count > 0 && !OllamaInstalledModels.Contains(SelectedOllamaModel))
                {
                    SelectedOllamaModel = OllamaInstalledModels[0];
                }
            }
            else
            {
                OllamaStatusText = messageText ?? LocalizationService.Instance["SetV.S065"];
                // When the server is unreachable, recommended names are added only to an empty
                // list, so a list filled earlier stays as it was.
                if (OllamaInstalledModels.Count == 0)
                {
                    foreach (var rec in LocalAiManager.RecommendedModels)
                    {
                        OllamaInstalledModels.Add(rec.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Requires both a local AI manager and a selected recommended model. It checks that the
        /// server is running before starting the pull.
        /// </summary>
        [RelayCommand]
        private async Task PullOllamaModelAsync()
        {
            if (_localAiManager == null)
                return;

            if (SelectedRecommendedModel is null)
                return;

            HasOllamaPullStatus = true;
            IsOllamaPullError = false;
            OllamaPullProgressBrush = "#3B82F6";
            OllamaPullPercent = 0;
            OllamaPullProgressText = LocalizationService.Instance["SetV.S152"];

            var (isRunning, _, messageText) = await _localAiManager.CheckOllamaStatusAsync(OllamaServerUrl);
            // A stopped server is reported as an error and the method returns before any
            // cancellation source exists, so a cancel request at this point has no effect.
            if (!isRunning)
            {
                IsOllamaRunning = false;
                IsOllamaPullError = true;
                OllamaPullProgressBrush = "#EF4444";
                OllamaStatusText = messageText ?? LocalizationService.Instance["SetV.S041"];
                OllamaPullProgressText = LocalizationService.Instance.Format("SetI2.T001",
                    messageText ?? LocalizationService.Instance["SetI2.T002"]);
                return;
            }

            IsOllamaRunning = true;
            IsPullingOllamaModel = true;
            OllamaPullProgressText = LocalizationService.Instance.Format("SetI.T007", SelectedRecommendedModel.Name);

            _ollamaPullCts = new CancellationTokenSource();
            // Progress<T> captures the current synchronization context when it is created, so the
            // callbacks update the bound properties on the caller's context. For example, Percent
            // 42.36 shows as "(42.4%)".
            var progress = new Progress<OllamaPullProgress>(p =>
            {
                OllamaPullPercent = p.Percent;
                OllamaPullProgressText = $"{p.Status} ({p.Percent:F1}%)";
            });

            try
            {
                await _localAiManager.PullModelAsync(SelectedRecommendedModel.Name, OllamaServerUrl, progress, _ollamaPullCts.Token);
                IsOllamaPullError = false;
                OllamaPullProgressBrush = "#10B981";
                OllamaPullProgressText = LocalizationService.Instance.Format("SetI.T008", SelectedRecommendedModel.Name);
                // The status refresh can move the selection to the first installed model. The
                // pulled model is assigned after the refresh so that it wins.
                await CheckOllamaStatusAsync();
                SelectedOllamaModel = SelectedRecommendedModel.Name;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not treated as an error. It gets its own brush and message,
                // separate from the failure branch.
                IsOllamaPullError = false;
                OllamaPullProgressBrush = "#F59E0B";
                OllamaPullProgressText = LocalizationService.Instance["SetV.S192"];
            }
            catch (Exception ex)
            {
                IsOllamaPullError = true;
                OllamaPullProgressBrush = "#EF4444";
                OllamaPullProgressText = LocalizationService.Instance.Format("SetI.T009", ex.Message);
            }
            finally
            {
                IsPullingOllamaModel = false;
                // Disposed and cleared in finally, so CancelPullOllamaModel becomes a no-op once
                // the pull has ended in any way.
                _ollamaPullCts?.Dispose();
                _ollamaPullCts = null;
            }
        }

        [RelayCommand]
        private void CancelPullOllamaModel()
        {
            // Only has an effect while a pull is in progress. At other times the source is null
            // and nothing happens.
            _ollamaPullCts?.Cancel();
        }

        /// <summary>
        /// Refreshes the license online and passes the scanner serial only when the current license
        /// marks the scanner as bundled.
        /// </summary>
        private async Task SyncOnlineLicenseSilentlyAsync()
        {
            try
            {
                var info = _licenseManager.ValidateCurrentLicense();
                var (success, _) = await _licenseManager.RefreshOnlineAsync(LicenseServerUrl, info.IsScannerBundled ? info.ScannerSerial : null);
                // The reload goes through the application dispatcher. If there is no current
                // application or dispatcher, the reload is skipped. Every exception is swallowed,
                // so a failed refresh leaves the displayed license unchanged.
                if (success) System.Windows.Application.Current?.Dispatcher?.Invoke(LoadLicenseInfo);
            }
            catch { }
        }

        [RelayCommand]
        private void OpenOllamaWebsite()
        {
            try
            {
                // With UseShellExecute set, the address is handed to the shell's default handler.
                // A failure to start is shown in StatusMessage instead of being thrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://ollama.com/download/windows",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Instance.Format("SetI.T010", ex.Message);
            }
        }

        [RelayCommand]
        private void OpenGeminiApiKeyWebsite()
        {
            try
            {
                // Same shell-launch pattern as the Ollama link, with its own failure message.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://aistudio.google.com/apikey",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Instance.Format("SetI.T011", ex.Message);
            }
        }

        /// <summary>
        /// Loads the signing flags, the appearance settings and the details for the selected
        /// provider. Every exception is swallowed, so a failed read leaves the remaining properties
        /// as they were.
        /// </summary>
        public async Task LoadDigitalSignatureSettingsAsync()
        {
            try
            {
                // 1. Load basic flags
                var enabledStr = await _appSettingsService.GetValueAsync("DigitalSigning:Enabled");
                // The flag changes only when the stored text parses as a bool. A missing or
                // malformed value keeps the current setting.
                if (bool.TryParse(enabledStr, out bool enabled))
                {
                    IsDigitalSigningEnabled = enabled;
                }

                var providerStr = await _appSettingsService.GetValueAsync("DigitalSigning:Provider");
                // The stored provider is applied only if it is already in the current list. The
                // raw stored value is also passed to the server sync, so it can be applied again
                // after the list is replaced.
                if (!string.IsNullOrEmpty(providerStr) && AvailableSigningProviders.Contains(providerStr))
                {
                    SelectedSigningProvider = providerStr;
                }

                // Lấy danh sách nhà cung cấp từ Server
                _ = SyncSigningProvidersFromServerAsync(providerStr);

                var modeStr = await _appSettingsService.GetValueAsync("DigitalSigning:AppearanceMode");
                if (!string.IsNullOrEmpty(modeStr))
                {
                    SelectedAppearanceMode = modeStr;
                }

                var imagePath = await _appSettingsService.GetValueAsync("DigitalSigning:ImagePath");
                SignatureImagePath = imagePath ?? string.Empty;

                // 2. Load CA specific details
                var phone = await _appSettingsService.GetValueAsync("DigitalSigning:SignerPhone");
                SignerPhoneNumber = phone ?? string.Empty;

                // The CA details below are read for the provider selected at this moment. The
                // background sync may change the selection afterwards.
                var targetProviderKey = ResolveProviderKey(SelectedSigningProvider);

                var baseUrl = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{targetProviderKey}:BaseUrl");
                CaBaseUrl = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl : GetDefaultBaseUrl(SelectedSigningProvider);

                var clientId = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{targetProviderKey}:ClientId");
                CaClientId = clientId ?? string.Empty;
                CaClientSecret = string.Empty; // Luôn bỏ trống cho bảo mật

                var encryptedSecret = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{targetProviderKey}:ClientSecretEncrypted");
                // Only whether a secret exists is recorded. The encrypted value is never loaded
                // into a property, and CaClientSecret is reset to empty above.
                HasSavedCaSecret = !string.IsNullOrEmpty(encryptedSecret);

                var timeoutStr = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{targetProviderKey}:TimeoutMinutes");
                // A missing or non-numeric value gives 15.
                CaTimeoutMinutes = int.TryParse(timeoutStr, out int tm) ? tm : 15;

                // 3. Tự động đăng ký thiết bị lên Server
                ReportSigningStatusToServer();
            }
            catch { /* Ignore settings load errors */ }
        }

        /// <summary>
        /// Downloads the provider list from the license server, with a local fallback address, and
        /// replaces the available providers with the first usable answer. Any failure keeps the
        /// current list.
        /// </summary>
        private async Task SyncSigningProvidersFromServerAsync(string? savedProvider)
        {
            try
            {
                // Trailing slashes are trimmed first, so a configured address that equals the
                // local fallback after trimming is tried only once.
                var baseUrlStr = string.IsNullOrWhiteSpace(LicenseServerUrl) ? "https://license-server.example/admin" : LicenseServerUrl.Trim().TrimEnd('/');
                var urlsToTry = new List<string> { baseUrlStr };
                if (!string.Equals(baseUrlStr, "http://localhost:5100", StringComparison.OrdinalIgnoreCase))
                {
                    urlsToTry.Add("http://localhost:5100"); // Dự phòng local
                }

                using var client = new HttpClient();
                // The 4-second timeout applies to each request, so two failed addresses can take
                // about 8 seconds in total.
                client.Timeout = TimeSpan.FromSeconds(4);

                foreach (var url in urlsToTry)
                {
                    try
                    {
                        using var response = await client.GetAsync($"{url}/api/v1/license/signing-providers");
                        if (!response.IsSuccessStatusCode)
                            continue;

                        var jsonStr = await response.Content.ReadAsStringAsync();
                        if (string.IsNullOrWhiteSpace(jsonStr))
                            continue;

                        var trimmedJson = jsonStr.Trim();
                        // The body must be non-empty text starting with '['. Malformed JSON makes
                        // Parse throw; the inner catch handles it and the next address is tried.
                        if (!trimmedJson.StartsWith("["))
                            continue;

                        using var doc = JsonDocument.Parse(trimmedJson);
                        if (doc.RootElement.ValueKind != JsonValueKind.Array)
                            continue;

                        var newList = new List<string>();
                        string? defaultProvider = null;

                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            // Both camelCase and PascalCase property names are accepted. Items
                            // without a non-blank display name are skipped.
                            var displayName = item.TryGetProperty("displayName", out var dnEl)
                                ? dnEl.GetString()
                                : item.TryGetProperty("DisplayName", out var dnEl2) ? dnEl2.GetString() : null;

                            if (!string.IsNullOrWhiteSpace(displayName))
                            {
                                newList.Add(displayName.Trim());

                                // A default flag that is present but not a JSON boolean makes
                                // GetBoolean throw, which abandons this address. Only the first
                                // item marked as default is kept.
                                var isDefault = (item.TryGetProperty("isDefault", out var defEl) && defEl.GetBoolean()) ||
                                                (item.TryGetProperty("IsDefault", out var defEl2) && defEl2.GetBoolean());
                                if (isDefault && defaultProvider == null)
                                {
                                    defaultProvider = displayName.Trim();
                                }
                            }
                        }

                        // An array with no usable names leaves the current list untouched and
                        // moves on to the next address.
                        if (newList.Count > 0)
                        {
                            AvailableSigningProviders.Clear();
                            foreach (var p in newList)
                            {
                                AvailableSigningProviders.Add(p);
                            }

                            // 1. Ưu tiên nhà cung cấp người dùng đã chọn trước đó
                            if (!string.IsNullOrEmpty(savedProvider) && AvailableSigningProviders.Contains(savedProvider))
                            {
                                SelectedSigningProvider = savedProvider!;
                            }
                            // 2. Nếu chưa chọn, lấy nhà cung cấp mặc định trên Server
                            else if (!string.IsNullOrEmpty(defaultProvider) && AvailableSigningProviders.Contains(defaultProvider))
                            {
                                SelectedSigningProvider = defaultProvider;
                            }
                            // 3. Mặc định nhà cung cấp đầu tiên
                            else
                            {
                                SelectedSigningProvider = AvailableSigningProviders[0];
                            }
                            break; // Đồng bộ thành công, thoát vòng lặp url
                        }
                    }
                    catch { /* Connection failed, try next url endpoint */ }
                }
            }
            catch { /* Lỗi đồng bộ danh sách, giữ nguyên danh sách hiện tại */ }
        }

        [RelayCommand]
        private void BrowseSignatureImage()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationService.Instance["SetV.S032"],
                Filter = LocalizationService.Instance["SetV.S119"]
            };
            if (openFileDialog.ShowDialog() == true)
            {
                SignatureImagePath = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Validates the required fields only when signing is enabled, then stores the general
        /// signing keys and the per-provider keys.
        /// </summary>
        [RelayCommand]
        private async Task SaveDigitalSignatureSettingsAsync()
        {
            try
            {
                // Kiểm tra điều kiện bắt buộc nếu đã bật ký số
                if (IsDigitalSigningEnabled)
                {
                    if (string.IsNullOrWhiteSpace(SelectedSigningProvider))
                    {
                        SetSigningStatus(LocalizationService.Instance["SetV.S129"], true);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(CaClientId))
                    {
                        SetSigningStatus(LocalizationService.Instance["SetV.S133"], true);
                        return;
                    }

                    // A secret is required only when none has been saved before, so an empty
                    // secret field keeps the stored one.
                    if (!HasSavedCaSecret && string.IsNullOrWhiteSpace(CaClientSecret))
                    {
                        SetSigningStatus(LocalizationService.Instance["SetV.S134"], true);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(SignerPhoneNumber))
                    {
                        SetSigningStatus(LocalizationService.Instance["SetV.S137"], true);
                        return;
                    }

                    // The stamp image path is checked only in custom stamp mode; it must be
                    // non-blank and point to an existing file.
                    if (IsCustomStampMode)
                    {
                        if (string.IsNullOrWhiteSpace(SignatureImagePath))
                        {
                            SetSigningStatus(LocalizationService.Instance["SetV.S130"], true);
                            return;
                        }

                        if (!File.Exists(SignatureImagePath))
                        {
                            SetSigningStatus(LocalizationService.Instance["SetV.S120"], true);
                            return;
                        }
                    }
                }

                // 1. Lưu trạng thái bật tắt cơ bản
                await _appSettingsService.SetValueAsync("DigitalSigning:Enabled", IsDigitalSigningEnabled.ToString());
                await _appSettingsService.SetValueAsync("DigitalSigning:Provider", SelectedSigningProvider ?? string.Empty);
                await _appSettingsService.SetValueAsync("DigitalSigning:AppearanceMode", SelectedAppearanceMode ?? string.Empty);
                await _appSettingsService.SetValueAsync("DigitalSigning:ImagePath", SignatureImagePath ?? string.Empty);
                await _appSettingsService.SetValueAsync("DigitalSigning:SignerPhone", SignerPhoneNumber?.Trim() ?? string.Empty);

                // 2. Lưu thông tin chi tiết nhà cung cấp
                var key = ResolveProviderKey(SelectedSigningProvider);
                var baseUrlToSave = !string.IsNullOrWhiteSpace(CaBaseUrl) ? CaBaseUrl : GetDefaultBaseUrl(SelectedSigningProvider);

                // The address is normalized to exactly one trailing slash. For example, a value
                // ending in "//" loses both slashes before one is added back.
                await _appSettingsService.SetValueAsync($"DigitalSigning:CA:{key}:BaseUrl", baseUrlToSave.Trim().TrimEnd('/') + "/");
                await _appSettingsService.SetValueAsync($"DigitalSigning:CA:{key}:ClientId", CaClientId.Trim());
                await _appSettingsService.SetValueAsync($"DigitalSigning:CA:{key}:TimeoutMinutes", CaTimeoutMinutes.ToString());

                // 3. Chỉ lưu client secret nếu người dùng nhập mới (mã hoá Local)
                if (!string.IsNullOrWhiteSpace(CaClientSecret))
                {
                    // The secret is written only when a new one was entered. The field is then
                    // cleared so the plain value does not stay in the bound property.
                    var decrypted = CaClientSecret.Trim();
                    var encryptedSecret = LocalSigningConfigProvider.EncryptSecret(decrypted);
                    await _appSettingsService.SetValueAsync($"DigitalSigning:CA:{key}:ClientSecretEncrypted", encryptedSecret);
                    CaClientSecret = string.Empty;
                    HasSavedCaSecret = true;
                }

                // 4. Đồng bộ trạng thái thiết bị ký số lên Server Quản Trị
                ReportSigningStatusToServer();

                SetSigningStatus(LocalizationService.Instance["SetV.S178"], false);
            }
            catch (Exception ex)
            {
                // Values written before an exception stay stored. The error text is shown through
                // SetSigningStatus.
                SetSigningStatus(LocalizationService.Instance.Format("SetI.T012", ex.Message), true);
            }
        }

        /// <summary>
        /// Posts the device's signing state on a thread-pool task without awaiting it. Failures are
        /// swallowed and never reach the user.
        /// </summary>
        private void ReportSigningStatusToServer()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var baseUrlStr = string.IsNullOrWhiteSpace(LicenseServerUrl) ? "https://license-server.example/admin" : LicenseServerUrl.Trim().TrimEnd('/');
                    var urlsToTry = new List<string> { baseUrlStr };
                    if (!string.Equals(baseUrlStr, "http://localhost:5100", StringComparison.OrdinalIgnoreCase))
                    {
                        urlsToTry.Add("http://localhost:5100"); // Dự phòng local
                    }

                    var deviceId = MachineFingerprint.GetDeviceId();
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var payload = new
                    {
                        deviceId = deviceId,
                        deviceName = System.Environment.MachineName,
                        isEnabled = IsDigitalSigningEnabled,
                        provider = SelectedSigningProvider ?? "",
                        phone = SignerPhoneNumber ?? ""
                    };
                    // The payload is serialized once and reused for each address attempt.
                    var payloadJson = JsonSerializer.Serialize(payload);

                    foreach (var url in urlsToTry)
                    {
                        try
                        {
                            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                            using var response = await client.PostAsync($"{url}/api/v1/license/client-signing-status", content);
                            if (response.IsSuccessStatusCode)
                            {
                                var json = await response.Content.ReadAsStringAsync();
                                // Success is judged by a plain text search, not by parsing. A body
                                // with a space before true does not match, so the next address is
                                // then tried.
                                if (json.Trim().Contains("\"success\":true", StringComparison.OrdinalIgnoreCase))
                                {
                                    break; // Gửi thành công!
                                }
                            }
                        }
                        catch { /* Thử url tiếp theo trong danh sách */ }
                    }
                }
                catch { /* Lỗi kết nối Server, giữ nguyên cấu hình local không làm phiền người dùng */ }
            });
        }

        /// <summary>
        /// Only the four exact display names have their own address. Any other name, including
        /// names that came from the server, gets the same address as the first entry.
        /// </summary>
        public static string GetDefaultBaseUrl(string provider)
        {
            return provider switch
            {
                "VNPT SmartCA" => "https://api.vnpt-smartca.vn/",
                "Viettel CA" => "https://ca.viettel.vn/api/",
                "FPT CA" => "https://api.fca.fpt.vn/",
                "BKAV eCA" => "https://eca.bkav.com.vn/api/",
                _ => "https://api.vnpt-smartca.vn/"
            };
        }

        /// <summary>
        /// The four known names map to fixed short keys. Other names are uppercased with spaces
        /// turned into underscores, for example "My Sign" becomes "MY_SIGN".
        /// </summary>
        private static string ResolveProviderKey(string displayName)
        {
            return displayName switch
            {
                "VNPT SmartCA" => "VNPT",
                "Viettel CA" => "VIETTEL",
                "FPT CA" => "FPT",
                "BKAV eCA" => "BKAV",
                _ => displayName.ToUpperInvariant().Replace(" ", "_")
            };
        }

        private void SetSigningStatus(string message, bool isError)
        {
            SigningStatusMessage = message;
            // A blank message hides the status area. The error state and the brushes are still set
            // from isError.
            HasSigningStatusMessage = !string.IsNullOrWhiteSpace(message);
            IsSigningStatusError = isError;
            SigningStatusBackgroundBrush = isError ? "#26EF4444" : "#2610B981"; // 15% opacity
            SigningStatusBorderBrush = isError ? "#EF4444" : "#10B981";
            // The same text is also copied to the general status line.
            StatusMessage = message;
        }

        private async Task ChangeThemeModeAsync(string modeString)
        {
            // This is the reverse of the mapping in LoadSettingsAsync. Any text other than the two
            // localized entries selects Dark.
            var mode = modeString == LocalizationService.Instance["SetV.S103"] ? AppThemeMode.Light :
                       modeString == LocalizationService.Instance["SetV.S128"] ? AppThemeMode.System :
                       AppThemeMode.Dark;

            // The selection state is updated before the theme is saved. If saving throws, the
            // status line is not updated.
            UpdateThemeSelectionState(mode);
            await _themeService.SetThemeModeAsync(mode);
            StatusMessage = LocalizationService.Instance.Format("SetI.T013", modeString);
        }
    }
}
