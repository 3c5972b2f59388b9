/*
 * Keeps the scan workspace's document-break switches, a separation profile and a per-scan break
 * pipeline in step. Settings flow from a resolved profile into the observable flags through
 * LoadBreakSettingsFromProfile while _isLoadingBreakProfile is raised. User edits flow back
 * through NotifyBreakMethodChanged and MarkBreakSettingsDirty, which copy them onto the active
 * profile and save them as JSON to the app setting and to the selected batch or project. A scan
 * calls StartBreakPointSessionAsync first, then EnqueueBreakPointPageAsync for each page, then
 * FinishBreakPointSessionAsync, which tears the session down through DisposeBreakPointSession on
 * every path. Pipeline progress events are marshalled to the UI dispatcher before they touch bound
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Scanner.Abstractions;
using RenreLin.Worker;

namespace RenreLin.ViewModels
{
    public partial class ScanWorkspaceViewModel : ObservableObject
    {
        /// <summary>Hiển thị cảnh báo "QR secret chưa sẵn sàng" trong panel scan.</summary>
        public bool IsBreakQrKeyMissing =>
            IsAutoDocumentBreakEnabled
            && IsBreakByQrSeparatorEnabled
            && _activeBreakProfile is not null
            && string.IsNullOrWhiteSpace(_activeBreakProfile.SeparatorHmacKey);

        /// <summary>
        /// Empty whenever the key is present or the QR method is not in use, so the panel only
        /// shows text while IsBreakQrKeyMissing is true.
        /// </summary>
        public string BreakQrKeyWarningText => IsBreakQrKeyMissing
            ? RenreLin.Application.Services.LocalizationService.Instance["Bp.S109"]
            : string.Empty;

        public bool HasBreakPointsNeedingReview => BreakPendingReviewCount > 0;
        public bool HasBreakPointMarkers => BreakPointMarkers.Count > 0;
        /// <summary>
        /// The chip needs auto-break switched on, plus something to show: at least one document
        /// found, boundaries awaiting review, or a scan in progress.
        /// </summary>
        public bool IsBreakPointChipVisible => IsAutoDocumentBreakEnabled && (BreakDocumentCount > 0 || HasBreakPointsNeedingReview || IsScanning);

        /// <summary>
        /// A count of zero or below shows the fixed no-documents text; any positive count is
        /// formatted into the summary.
        /// </summary>
        public string BreakSummaryText => BreakDocumentCount <= 0
            ? RenreLin.Application.Services.LocalizationService.Instance["Bp.S004"]
            : RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T001", BreakDocumentCount);

        public string BreakReviewInfoText => BreakPendingReviewCount <= 0
            ? string.Empty
            : RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T002", BreakPendingReviewCount);

        /// <summary>
        /// Builds one label per enabled method in a fixed order and joins them with " + " after a
        /// fixed prefix. For example, QR plus blank page with a consecutive count of 3 gives three
        /// parts: the QR label, the blank-page label and the formatted count label.
        /// </summary>
        public string BreakMethodSummary
        {
            get
            {
                var methods = new List<string>();

                if (IsBreakByQrSeparatorEnabled)
                    methods.Add(RenreLin.Application.Services.LocalizationService.Instance["Bp.S078"]);

                if (IsBreakByPatchCodeEnabled)
                    methods.Add("patch code");

                if (IsBreakByBarcodeRuleEnabled)
                    methods.Add(RenreLin.Application.Services.LocalizationService.Instance["Bp.S059"]);

                if (IsBreakByTextRuleEnabled)
                    methods.Add(RenreLin.Application.Services.LocalizationService.Instance["Bp.S069"]);

                if (IsBreakByBlankPageEnabled)
                    methods.Add(RenreLin.Application.Services.LocalizationService.Instance["Bp.S075"]);

                // The consecutive-count label appears only for counts above 1, and the
                // duplex-guard label below appears only for counts of 1 or less, so at most one of
                // the two is added.
                if (IsBreakByBlankPageEnabled && BreakBlankPageConsecutiveCount > 1)
                    methods.Add(RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T003", BreakBlankPageConsecutiveCount));

                if (IsBreakByBlankPageEnabled && BreakBlankPageDuplexGuard && BreakBlankPageConsecutiveCount <= 1)
                    methods.Add(RenreLin.Application.Services.LocalizationService.Instance["Bp.S062"]);

                // Math.Max shows a zero or negative fixed count as 1, matching the value that gets
                // saved.
                if (IsBreakByFixedCountEnabled)
                    methods.Add(RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T004", Math.Max(1, BreakFixedPageCount)));

                // With no method enabled, the fallback text replaces the prefixed list.
                return methods.Count == 0
                    ? RenreLin.Application.Services.LocalizationService.Instance["Bp.S005"]
                    : "Chia theo " + string.Join(" + ", methods);
            }
        }

        /// <summary>Chip ngắn hiển thị trên toolbar — tối đa 3 phương pháp chính, theo thứ tự ưu tiên khi chưa quét.</summary>
        public string BreakMethodShortText
        {
            // Returns the first match in a fixed priority: disabled, QR (with a separate label
            // when its key is missing), text, fixed count, blank page, barcode. Patch code alone
            // matches none of these and falls through to the final return.
            get
            {
                if (!IsAutoDocumentBreakEnabled) return RenreLin.Application.Services.LocalizationService.Instance["Bp.S092"];
                if (IsBreakByQrSeparatorEnabled)
                    return IsBreakQrKeyMissing
                        ? RenreLin.Application.Services.LocalizationService.Instance["Bp.S110"]
                        : RenreLin.Application.Services.LocalizationService.Instance["Bp.S091"];
                if (IsBreakByTextRuleEnabled) return RenreLin.Application.Services.LocalizationService.Instance["Bp.S089"];
                if (IsBreakByFixedCountEnabled) return RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T005", Math.Max(1, BreakFixedPageCount));
                if (IsBreakByBlankPageEnabled) return RenreLin.Application.Services.LocalizationService.Instance["Bp.S090"];
                if (IsBreakByBarcodeRuleEnabled) return RenreLin.Application.Services.LocalizationService.Instance["Bp.S088"];
                return RenreLin.Application.Services.LocalizationService.Instance["Bp.S087"];
            }
        }

        /// <summary>
        /// A null preset selection yields empty help text.
        /// </summary>
        public string BreakPresetHelpText => SelectedBreakPreset?.HelpText ?? string.Empty;

        /// <summary>
        /// Every preset except Custom assigns all six method flags, leaving exactly one method on
        /// (or none for None), and collapses the advanced panel. Custom leaves the flags as they
        /// are and only expands the panel.
        /// </summary>
        private void ApplyBreakPreset(BreakPreset preset)
        {
            switch (preset)
            {
                case BreakPreset.None:
                    IsBreakByQrSeparatorEnabled = false;
                    IsBreakByPatchCodeEnabled = false;
                    IsBreakByBarcodeRuleEnabled = false;
                    IsBreakByTextRuleEnabled = false;
                    IsBreakByBlankPageEnabled = false;
                    IsBreakByFixedCountEnabled = false;
                    IsAdvancedBreakConfigExpanded = false;
                    break;
                case BreakPreset.QrSeparator:
                    IsBreakByQrSeparatorEnabled = true;
                    IsBreakByPatchCodeEnabled = false;
                    IsBreakByBarcodeRuleEnabled = false;
                    IsBreakByTextRuleEnabled = false;
                    IsBreakByBlankPageEnabled = false;
                    IsBreakByFixedCountEnabled = false;
                    IsAdvancedBreakConfigExpanded = false;
                    break;
                case BreakPreset.TextCode:
                    IsBreakByQrSeparatorEnabled = false;
                    IsBreakByPatchCodeEnabled = false;
                    IsBreakByBarcodeRuleEnabled = false;
                    IsBreakByTextRuleEnabled = true;
                    IsBreakByBlankPageEnabled = false;
                    IsBreakByFixedCountEnabled = false;
                    IsAdvancedBreakConfigExpanded = false;
                    break;
                case BreakPreset.FixedPages:
                    IsBreakByQrSeparatorEnabled = false;
                    IsBreakByPatchCodeEnabled = false;
                    IsBreakByBarcodeRuleEnabled = false;
                    IsBreakByTextRuleEnabled = false;
                    IsBreakByBlankPageEnabled = false;
                    IsBreakByFixedCountEnabled = true;
                    // A fixed count below 1 is reset to 10 so the preset splits at once; any count
                    // of 1 or more is kept.
                    if (BreakFixedPageCount < 1)
                        BreakFixedPageCount = 10;
                    IsAdvancedBreakConfigExpanded = false;
                    break;
                case BreakPreset.BlankPage:
                    IsBreakByQrSeparatorEnabled = false;
                    IsBreakByPatchCodeEnabled = false;
                    IsBreakByBarcodeRuleEnabled = false;
                    IsBreakByTextRuleEnabled = false;
                    IsBreakByBlankPageEnabled = true;
                    IsBreakByFixedCountEnabled = false;
                    IsAdvancedBreakConfigExpanded = false;
                    break;
                case BreakPreset.Custom:
                    IsAdvancedBreakConfigExpanded = true;
                    break;
            }
        }

        /// <summary>
        /// Reverses ApplyBreakPreset by matching the six flags, in this array's order, against each
        /// single-method pattern. Any other combination, such as QR plus blank page, or patch code
        /// or barcode alone, is reported as Custom.
        /// </summary>
        private void RefreshBreakPresetFromFlags()
        {
            var flags = new[]
            {
                IsBreakByQrSeparatorEnabled,
                IsBreakByPatchCodeEnabled,
                IsBreakByBarcodeRuleEnabled,
                IsBreakByTextRuleEnabled,
                IsBreakByBlankPageEnabled,
                IsBreakByFixedCountEnabled
            };

            BreakPreset inferred;
            // All six flags off maps to None before any exact pattern is tried.
            if (flags.All(f => !f))
                inferred = BreakPreset.None;
            else if (flags.SequenceEqual(new[] { true, false, false, false, false, false }))
                inferred = BreakPreset.QrSeparator;
            else if (flags.SequenceEqual(new[] { false, false, false, true, false, false }))
                inferred = BreakPreset.TextCode;
            else if (flags.SequenceEqual(new[] { false, false, false, false, false, true }))
                inferred = BreakPreset.FixedPages;
            else if (flags.SequenceEqual(new[] { false, false, false, false, true, false }))
                inferred = BreakPreset.BlankPage;
            else
                inferred = BreakPreset.Custom;

            // The flag stays raised only while the preset is assigned, so code that checks
            // _suppressPresetHandler can tell this change was derived from the flags; finally
            // lowers it even if the assignment throws.
            _suppressPresetHandler = true;
            try
            {
                // If the inferred preset is missing from the options list, the first option is
                // selected instead of null.
                SelectedBreakPreset = BreakPresetOptions.FirstOrDefault(o => o.Value == inferred)
                    ?? BreakPresetOptions[0];
                // The advanced panel is expanded only when the flags fit no single preset.
                IsAdvancedBreakConfigExpanded = inferred == BreakPreset.Custom;
            }
            finally
            {
                _suppressPresetHandler = false;
            }
        }

        /// <summary>
        /// Raises change notifications for the four derived display properties. While a profile is
        /// loading it returns early, so loaded values are shown but not written back or saved.
        /// </summary>
        private void NotifyBreakMethodChanged()
        {
            OnPropertyChanged(nameof(BreakMethodSummary));
            OnPropertyChanged(nameof(BreakMethodShortText));
            OnPropertyChanged(nameof(IsBreakQrKeyMissing));
            OnPropertyChanged(nameof(BreakQrKeyWarningText));
            if (_isLoadingBreakProfile)
                return;

            MarkBreakSettingsDirty();
        }

        /// <summary>
        /// Copies the current UI values onto the active profile, then starts a save without
        /// awaiting it. The loading check is repeated here because this method can be called
        /// directly.
        /// </summary>
        private void MarkBreakSettingsDirty()
        {
            if (_isLoadingBreakProfile)
                return;

            if (_activeBreakProfile is not null)
                ApplyBreakSettingsToProfile(_activeBreakProfile);

            // The task is discarded; PersistBreakSettingsAutoAsync catches its own exceptions, so
            // a failed save cannot surface here.
            _ = PersistBreakSettingsAutoAsync();
        }

        /// <summary>
        /// Serializes the current settings with the same clamps ApplyBreakSettingsToProfile uses.
        /// The single barcode rule switch drives both barcode keys, a disabled fixed count is
        /// written as 0, and a blank pattern becomes null. For example, a split threshold of 1.2 is
        /// written as 0.99 and a keep threshold of 0 as 0.01.
        /// </summary>
        private string BuildBreakOverrideJson()
        {
            var dict = new Dictionary<string, object?>
            {
                ["EnableQrSeparator"] = IsBreakByQrSeparatorEnabled,
                ["EnablePatchCodeSeparator"] = IsBreakByPatchCodeEnabled,
                ["EnableBarcodeSeparator"] = IsBreakByBarcodeRuleEnabled,
                ["EnableStructuredBarcodeSeparator"] = IsBreakByBarcodeRuleEnabled,
                ["EnableTextSeparator"] = IsBreakByTextRuleEnabled,
                ["BlankPageAsSeparator"] = IsBreakByBlankPageEnabled,
                ["BlankPageConsecutiveCount"] = Math.Max(1, BreakBlankPageConsecutiveCount),
                ["BlankPageDuplexGuard"] = BreakBlankPageDuplexGuard,
                ["BarcodeSeparatorPattern"] = string.IsNullOrWhiteSpace(BreakBarcodePattern) ? null : BreakBarcodePattern.Trim(),
                ["FixedPageCount"] = IsBreakByFixedCountEnabled ? Math.Max(1, BreakFixedPageCount) : 0,
                ["AutoSplitThreshold"] = Math.Clamp(BreakAutoSplitThreshold, 0.5, 0.99),
                ["AutoKeepThreshold"] = Math.Clamp(BreakAutoKeepThreshold, 0.01, 0.5),
                ["MaxPagesPerDocument"] = Math.Max(0, BreakMaxPagesPerDocument),
                ["MinPagesPerDocument"] = Math.Max(1, BreakMinPagesPerDocument)
            };

            // Written without indentation to keep the stored setting compact.
            return JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// Always writes the app-wide default first. It then stores the same JSON on the selected
        /// batch if there is one; otherwise it saves the configuration of the selected project. Any
        /// failure is swallowed.
        /// </summary>
        private async Task PersistBreakSettingsAutoAsync()
        {
            try
            {
                var json = BuildBreakOverrideJson();
                await SaveAppSettingAsync("DefaultBreakPointConfigJson", json, "Scan", "Cấu hình điểm ngắt mặc định");

                if (SelectedBatch is not null)
                {
                    SelectedBatch.SeparationOverrideJson = json;
                    await _batchService.UpdateBatchAsync(SelectedBatch);
                    // Returning here means a selected batch takes the override and the project
                    // configuration is left untouched.
                    return;
                }

                if (SelectedProject is not null)
                {
                    await SaveBreakConfigurationAsync();
                }
            }
            catch (Exception)
            {
                // Không gián đoạn thao tác nghiệp vụ nếu lưu tự động thất bại.
            }
        }

        /// <summary>
        /// On the first call only, reads the saved auto-break switch and the naming template, then
        /// resolves the profile and refreshes the markers on every call. Any exception is swallowed
        /// so manual scanning stays available.
        /// </summary>
        private async Task RefreshBreakContextAsync()
        {
            try
            {
                if (!_hasLoadedAutoDocumentBreakSetting)
                {
                    // The flag is set before the await, so a later call skips the read even if
                    // this one fails.
                    _hasLoadedAutoDocumentBreakSetting = true;
                    var saved = await _appSettingsService.GetValueAsync("AutoDocumentBreakEnabled");
                    if (saved is not null)
                    {
                        _isLoadingBreakProfile = true;
                        // Only the exact stored string "False" disables auto-break; any other
                        // non-null value enables it, and a missing value leaves the current state.
                        // The loading flag keeps this assignment from being treated as a user
                        // edit.
                        try { IsAutoDocumentBreakEnabled = saved != "False"; }
                        finally { _isLoadingBreakProfile = false; }
                    }
                    // The naming template is loaded at most once per view model, under its own
                    // flag.
                    if (!_namingTemplateLoaded)
                    {
                        _namingTemplateLoaded = true;
                        await LoadSavedNamingTemplateAsync();
                    }
                }

                await ResolveBreakProfileAsync();
                await RefreshBreakPointMarkersAsync();
            }
            catch (Exception)
            {
                // Vẫn cho người dùng quét thủ công nếu chia tự động chưa sẵn sàng.
            }
        }

        /// <summary>
        /// The view model does not open the manager itself; it raises this event for subscribers to
        /// handle.
        /// </summary>
        public event EventHandler? RequestOpenSeparationProfileManager;

        [RelayCommand]
        private void OpenSeparationProfileManager()
        {
            RequestOpenSeparationProfileManager?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns at once if a load is already running. It reads active profiles through a
        /// short-lived DI scope, rebuilds the list, and preselects the batch's profile, falling
        /// back to the project's default.
        /// </summary>
        public async Task LoadAvailableSeparationProfilesAsync()
        {
            if (IsLoadingSeparationProfiles)
                return;

            IsLoadingSeparationProfiles = true;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<ISeparationProfileRepository>();
                var profiles = await repo.GetActiveAsync();

                AvailableSeparationProfiles.Clear();
                foreach (var p in profiles)
                    AvailableSeparationProfiles.Add(new SeparationProfileListItem(p));

                // A profile id set on the batch takes precedence over the project default. With
                // neither, or with an id not in the list, the selection becomes null.
                var activeId = SelectedBatch?.SeparationProfileId is { } batchPid
                    ? batchPid
                    : SelectedProject?.DefaultSeparationProfileId;

                // Raised around the assignment so code that checks
                // _suppressProfileSelectionHandler can tell this selection came from loading
                // rather than from the user.
                _suppressProfileSelectionHandler = true;
                SelectedSeparationProfileForSession = AvailableSeparationProfiles
                    .FirstOrDefault(p => activeId is { } id && p.Id == id);
                _suppressProfileSelectionHandler = false;
            }
            catch (Exception)
            {
                // Không gián đoạn quét nếu không tải được danh sách profile.
            }
            finally
            {
                // Cleared in finally so a failed load does not block later loads.
                IsLoadingSeparationProfiles = false;
            }
        }

        /// <summary>
        /// Does nothing without a selected batch. It stores the profile id on the batch and saves
        /// it, and only after that save succeeds does the profile become active and its settings
        /// get loaded into the UI. A failure is reported in the status text.
        /// </summary>
        private async Task AssignSeparationProfileToBatchAsync(SeparationProfileListItem item)
        {
            if (SelectedBatch is null)
                return;

            try
            {
                SelectedBatch.SeparationProfileId = item.Id;
                await _batchService.UpdateBatchAsync(SelectedBatch);

                _activeBreakProfile = item.Profile;
                BreakProfileSourceText = RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T006", SelectedBatch.Code, item.Name);
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T007", item.Name, SelectedBatch.Code);
                LoadBreakSettingsFromProfile(item.Profile);
            }
            catch (Exception ex)
            {
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T008", ex.Message);
            }
        }

        /// <summary>
        /// Runs under the loading guard so pushing profile values into the UI does not trigger a
        /// save back. QR, patch code and barcode stay off when the license lacks the Barcode
        /// feature, whatever the profile says.
        /// </summary>
        private void LoadBreakSettingsFromProfile(SeparationProfile profile)
        {
            _isLoadingBreakProfile = true;
            try
            {
                var barcodeAllowed = _licenseManager.IsFeatureAllowed("Barcode");
                IsBreakByQrSeparatorEnabled = barcodeAllowed && profile.EnableQrSeparator;
                IsBreakByPatchCodeEnabled = barcodeAllowed && profile.EnablePatchCodeSeparator;
                // Either of the profile's two barcode flags turns on the single barcode rule
                // switch.
                IsBreakByBarcodeRuleEnabled = barcodeAllowed && (profile.EnableBarcodeSeparator || profile.EnableStructuredBarcodeSeparator);
                IsBreakByTextRuleEnabled = profile.EnableTextSeparator;
                IsBreakByBlankPageEnabled = profile.BlankPageAsSeparator;
                // A profile FixedPageCount of 0 disables fixed-count splitting; the count field
                // then shows 10 as a ready default.
                IsBreakByFixedCountEnabled = profile.FixedPageCount > 0;
                BreakBlankPageConsecutiveCount = Math.Max(1, profile.BlankPageConsecutiveCount);
                BreakBlankPageDuplexGuard = profile.BlankPageDuplexGuard;
                // Thresholds are copied without clamping here; clamping happens when settings are
                // written back in ApplyBreakSettingsToProfile.
                BreakAutoSplitThreshold = profile.AutoSplitThreshold;
                BreakAutoKeepThreshold = profile.AutoKeepThreshold;
                BreakMaxPagesPerDocument = profile.MaxPagesPerDocument;
                BreakMinPagesPerDocument = profile.MinPagesPerDocument;
                BreakFixedPageCount = profile.FixedPageCount > 0 ? profile.FixedPageCount : 10;
                BreakBarcodePattern = profile.BarcodeSeparatorPattern ?? string.Empty;
                // Both run while the guard is still raised, so the preset and the display text
                // update but no dirty save starts.
                RefreshBreakPresetFromFlags();
                NotifyBreakMethodChanged();
            }
            finally
            {
                // Lowered in finally so an exception during loading does not leave later edits
                // unsaved.
                _isLoadingBreakProfile = false;
            }
        }

        private void EnsureBreakPointServices()
        {
            // The structure service is resolved only once and then reused.
            if (_structureService is not null)
                return;

            using var scope = _scopeFactory.CreateScope();
            _structureService = scope.ServiceProvider.GetRequiredService<DocumentStructureService>();
        }

        /// <summary>
        /// Resolves the profile, makes it active, and always loads its settings into the UI. Only
        /// the first warning is shown. It then reloads the profile list and the undo availability.
        /// On failure it shows fallback source text and keeps the previous active profile.
        /// </summary>
        public async Task ResolveBreakProfileAsync()
        {
            EnsureBreakPointServices();
            try
            {
                var resolved = await ResolveSeparationProfileAsync();
                _activeBreakProfile = resolved.Profile;
                BreakProfileSourceText = resolved.SourceDisplay;

                // Always apply profile settings to workspace UI.
                LoadBreakSettingsFromProfile(resolved.Profile);

                if (resolved.Warnings.Count > 0)
                    StatusText = resolved.Warnings[0];

                await LoadAvailableSeparationProfilesAsync();
                await RefreshStructureUndoAvailabilityAsync();
            }
            catch (Exception)
            {
                BreakProfileSourceText = RenreLin.Application.Services.LocalizationService.Instance["Bp.S026"];
            }
        }

        /// <summary>
        /// Writes the UI values into the given profile and makes it active. Thresholds are clamped
        /// to 0.50–0.99 for splitting and 0.01–0.50 for keeping.
        /// </summary>
        private void ApplyBreakSettingsToProfile(SeparationProfile profile)
        {
            _activeBreakProfile = profile;
            profile.EnableQrSeparator = IsBreakByQrSeparatorEnabled;
            profile.EnablePatchCodeSeparator = IsBreakByPatchCodeEnabled;
            // Tách QR độc lập: không gộp barcode vào EnableBarcodeSeparator / EnableStructuredBarcodeSeparator.
            profile.EnableBarcodeSeparator = IsBreakByBarcodeRuleEnabled;
            profile.EnableStructuredBarcodeSeparator = IsBreakByBarcodeRuleEnabled;
            profile.EnableTextSeparator = IsBreakByTextRuleEnabled;
            profile.BlankPageAsSeparator = IsBreakByBlankPageEnabled;
            profile.BlankPageConsecutiveCount = Math.Max(1, BreakBlankPageConsecutiveCount);
            profile.BlankPageDuplexGuard = BreakBlankPageDuplexGuard;
            // A disabled fixed count is stored as 0; when enabled, values below 1 are stored as 1.
            profile.FixedPageCount = IsBreakByFixedCountEnabled ? Math.Max(1, BreakFixedPageCount) : 0;
            profile.BarcodeSeparatorPattern = string.IsNullOrWhiteSpace(BreakBarcodePattern) ? null : BreakBarcodePattern.Trim();
            profile.AutoSplitThreshold = Math.Clamp(BreakAutoSplitThreshold, 0.50, 0.99);
            profile.AutoKeepThreshold = Math.Clamp(BreakAutoKeepThreshold, 0.01, 0.50);
            // After clamping, the two thresholds can only meet when both are 0.50. The keep
            // threshold is then lowered to 0.40 (0.50 − 0.1) and the change is reported in the
            // status text.
            if (profile.AutoKeepThreshold >= profile.AutoSplitThreshold)
            {
                profile.AutoKeepThreshold = Math.Max(0.01, profile.AutoSplitThreshold - 0.1);
                StatusText = RenreLin.Application.Services.LocalizationService.Instance["bp2.Y01"] + RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T009", profile.AutoKeepThreshold);
            }
            profile.MaxPagesPerDocument = Math.Max(0, BreakMaxPagesPerDocument);
            profile.MinPagesPerDocument = Math.Max(1, BreakMinPagesPerDocument);

            // Trang trắng = dấu ngắt tài liệu → tắt scrub trắng khi BlankPageAsSeparator bật.
            // Hai tính năng xoá nhau: scrub gộp trắng vào tài liệu TRƯỚC KHI DSS nhìn thấy trang trắng
            if (profile.BlankPageAsSeparator && IsAutoBlankPageRemovalEnabled)
            {
                // The workspace switch itself is turned off, not just a profile field, and the
                // status text tells the user why.
                IsAutoBlankPageRemovalEnabled = false;
                StatusText = RenreLin.Application.Services.LocalizationService.Instance["Bp.S098"] + RenreLin.Application.Services.LocalizationService.Instance["Bp.S002"];
            }

            // The license check runs last so it overrides every barcode-related value written
            // above, including the pattern, even when the UI flags are on.
            if (!_licenseManager.IsFeatureAllowed("Barcode"))
            {
                profile.EnableQrSeparator = false;
                profile.EnablePatchCodeSeparator = false;
                profile.EnableBarcodeSeparator = false;
                profile.EnableStructuredBarcodeSeparator = false;
                profile.BarcodeSeparatorPattern = null;
            }
        }

        /// <summary>
        /// Tự sinh QrSeparatorHmacKey cho profile nếu thiếu, persist vào DB.
        /// </summary>
        private async Task EnsureQrSeparatorKeyAsync()
        {
            // Generates a key only when a profile is active, QR separation is on, and the key is
            // blank.
            if (_activeBreakProfile is null)
                return;
            if (!_activeBreakProfile.EnableQrSeparator)
                return;
            if (!string.IsNullOrWhiteSpace(_activeBreakProfile.SeparatorHmacKey))
                return;

            var newKey = RenreLin.Application.Services.SeparationProfileResolver.GenerateSeparatorHmacKey();
            // The key is set in memory before it is persisted.
            _activeBreakProfile.SeparatorHmacKey = newKey;
            var persisted = await PersistSeparatorKeyAsync(_activeBreakProfile, newKey);

            if (!persisted)
            {
                // If persisting fails, the key is cleared again so the missing-key warning stays
                // accurate.
                _activeBreakProfile.SeparatorHmacKey = null;
            }

            // The key state may have changed, so both warning properties are refreshed.
            OnPropertyChanged(nameof(IsBreakQrKeyMissing));
            OnPropertyChanged(nameof(BreakQrKeyWarningText));
            StatusText = persisted ? RenreLin.Application.Services.LocalizationService.Instance["BpI.T052"] : RenreLin.Application.Services.LocalizationService.Instance["BpI.T053"];
        }

        /// <summary>
        /// Returns null when auto-break is off or no batch is selected, so callers must treat null
        /// as scanning without break analysis. Otherwise it re-resolves the profile, applies the
        /// current UI settings, ensures a QR key, and starts the pipeline in its own DI scope.
        /// </summary>
        private async Task<ScanSession?> StartBreakPointSessionAsync(CancellationToken ct)
        {
            if (!IsAutoDocumentBreakEnabled)
            {
                return null;
            }

            if (SelectedBatch is null)
            {
                return null;
            }

            EnsureBreakPointServices();

            var resolved = await ResolveSeparationProfileAsync(ct);
            _activeBreakProfile = resolved.Profile;
            BreakProfileSourceText = resolved.SourceDisplay;
            // Applying the UI settings after resolving means on-screen values override the stored
            // profile for this session.
            ApplyBreakSettingsToProfile(_activeBreakProfile);
            // Runs before the session starts so the pipeline receives the profile with a key, if
            // one could be persisted.
            await EnsureQrSeparatorKeyAsync();

            // The scope is kept in a field so the pipeline's services stay alive until
            // DisposeBreakPointSession disposes it.
            _breakSessionScope = _scopeFactory.CreateScope();
            _breakPipeline = _breakSessionScope.ServiceProvider.GetRequiredService<BreakPointPipeline>();
            _breakPipeline.ProgressChanged += OnBreakProgressChanged;
            _breakPipeline.BoundaryResolved += OnBoundaryResolved;
            _breakPipeline.Faulted += OnBreakPipelineFaulted;

            // Duplex defaults to false when no scan profile is selected.
            var session = await _breakPipeline.StartSessionAsync(
                SelectedBatch.Id,
                _activeBreakProfile,
                SelectedProject?.Code,
                SelectedScanner?.Name,
                SelectedScanProfile?.Duplex ?? false,
                256,
                ct);

            // Counters and the last shown warning are reset only after the session has started, so
            // a failed start leaves the previous results visible.
            BreakPointMarkers.Clear();
            BreakDocumentCount = 0;
            BreakPendingReviewCount = 0;
            _lastShownBreakWarning = string.Empty;
            BreakProgressText = RenreLin.Application.Services.LocalizationService.Instance["Bp.S083"];
            return session;
        }

        private async Task EnqueueBreakPointPageAsync(Page page, string imagePath, int scanSequence, string? side)
        {
            // Without a running session, for example when auto-break is off, pages are simply not
            // analysed.
            if (_breakPipeline is null)
                return;

            try
            {
                // Each page goes to the pipeline with its metadata, scan order and side.
                // Cancellation and any other error are swallowed so the scan itself continues.
                await _breakPipeline.EnqueueAsync(new PageIngestItem
                {
                    PageId = page.Id,
                    ImageFilePath = imagePath,
                    ScanSequence = scanSequence,
                    Width = page.Width,
                    Height = page.Height,
                    Dpi = page.Dpi,
                    FileSize = page.FileSize,
                    Side = side
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Không làm hỏng phiên quét nếu phân tích từng trang bị trễ.
            }
        }

        /// <summary>
        /// Takes a local copy of the pipeline. With no pipeline it still calls
        /// DisposeBreakPointSession to clear any leftover scope or debounce token. Finishing and
        /// the final re-split run with CancellationToken.None, so a cancelled scan does not cut
        /// them short.
        /// </summary>
        private async Task FinishBreakPointSessionAsync(CancellationToken ct = default)
        {
            var pipeline = _breakPipeline;
            if (pipeline is null)
            {
                DisposeBreakPointSession();
                return;
            }

            try
            {
                // Analysis and re-split durations are recorded only when a statistics collector is
                // present.
                var finishWatch = System.Diagnostics.Stopwatch.StartNew();
                var result = await pipeline.FinishAsync(CancellationToken.None);
                finishWatch.Stop();
                _scanStatisticsCollector?.RecordAnalysis(finishWatch.ElapsedMilliseconds);
                // The review count comes from the pipeline result, which is read before the final
                // re-split runs.
                BreakPendingReviewCount = result.BoundariesNeedingReview;
                var reSplitWatch = System.Diagnostics.Stopwatch.StartNew();
                await RunFinalReSplitAsync(CancellationToken.None);
                reSplitWatch.Stop();
                _scanStatisticsCollector?.RecordReSplit(reSplitWatch.ElapsedMilliseconds);

                // Progress text reports the document count held by the view model alongside the
                // result's total pages, and adds the review count only when it is above zero.
                BreakProgressText = result.BoundariesNeedingReview > 0
                    ? RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T010", BreakDocumentCount, result.TotalPages) + RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T011", result.BoundariesNeedingReview)
                    : RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T012", BreakDocumentCount, result.TotalPages);

                // The status text changes only when boundaries need review or documents were
                // found; otherwise the previous status stays.
                if (result.BoundariesNeedingReview > 0)
                {
                    StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T013", BreakDocumentCount)
                        + RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T014", result.BoundariesNeedingReview);
                }
                else if (BreakDocumentCount > 0)
                {
                    StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T015", BreakDocumentCount, result.TotalPages);
                }
            }
            catch (Exception ex)
            {
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T016", ex.Message);
            }
            finally
            {
                // The session is disposed in finally whether finishing succeeds or fails.
                DisposeBreakPointSession();
            }
        }

        /// <summary>
        /// Unsubscribes before disposing so pipeline events cannot reach the view model afterwards.
        /// Fields are nulled, so repeated calls are harmless.
        /// </summary>
        private void DisposeBreakPointSession()
        {
            if (_breakPipeline is not null)
            {
                _breakPipeline.ProgressChanged -= OnBreakProgressChanged;
                _breakPipeline.BoundaryResolved -= OnBoundaryResolved;
                _breakPipeline.Faulted -= OnBreakPipelineFaulted;
                _breakPipeline.Dispose();
                _breakPipeline = null;
            }

            _breakSessionScope?.Dispose();
            _breakSessionScope = null;
            // Cancel can throw if a registered callback throws or the source is already disposed;
            // the error is ignored so the rest of the teardown still runs.
            try { _reSplitDebounceCts?.Cancel(); } catch { }
            _reSplitDebounceCts?.Dispose();
            _reSplitDebounceCts = null;
        }

        /// <summary>
        /// The pipeline may raise this off the UI thread, so the update is queued on the
        /// dispatcher; with no application dispatcher the update is dropped.
        /// </summary>
        private void OnBreakProgressChanged(BreakPointProgress progress)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            dispatcher.BeginInvoke(() =>
            {
                // A completed progress shows its message unchanged; otherwise the message is
                // formatted with the auto-split and needs-review counts.
                var msg = progress.IsComplete
                    ? progress.StatusMessage
                    : RenreLin.Application.Services.LocalizationService.Instance.Format("BpI.T017", progress.StatusMessage, progress.AutoSplit, progress.NeedsReview);
                if (!string.IsNullOrWhiteSpace(progress.LastWarning))
                {
                    msg += "  ⚠ " + progress.LastWarning;
                    // The warning is appended to the progress text every time, but the status text
                    // changes only when the warning differs from the last one shown. That record
                    // is reset at each session start.
                    if (!string.Equals(progress.LastWarning, _lastShownBreakWarning, StringComparison.Ordinal))
                    {
                        _lastShownBreakWarning = progress.LastWarning;
                        StatusText = progress.LastWarning;
                    }
                }
                BreakProgressText = msg;
            });
        }
    }
}
