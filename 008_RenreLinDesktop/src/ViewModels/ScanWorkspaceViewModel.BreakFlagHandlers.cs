/*
 * Keeps the scan workspace's derived UI state in step with its settings: the OCR engine badge, the
 * metadata fields of the chosen template, and the document-break chip. Most members are partial
 * hooks that the toolkit's generated property setters call after a value changes; they raise
 * change notifications for dependent read-only properties, persist a setting, or mark the break
 * settings dirty. Barcode-based features are gated by `_licenseManager`. `_isLoadingBreakProfile`
 * is shared state: while it is set, the hooks skip saving and skip warning dialogs, so loading a
 * profile does not write back or prompt.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{

    /// <summary>Cập nhật chỉ báo engine đọc OCR: nhãn, tooltip, và role-theme của chip.</summary>
    private async Task UpdateExtractionEngineBadge()
    {
        // A missing setting becomes "" and every value is lowercased before matching, so
        // "Paddle_Tesseract" maps to PaddleOCR.
        string config = (await _appSettingsService.GetValueAsync("OcrEngineType") ?? "").ToLowerInvariant();
        string engine = config switch
        {
            "paddle" or "paddleocr" or "paddle_tesseract" => "PaddleOCR",
            "tesseract" => "Tesseract",
            "auto" or "" => "Tự động",
            _ => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(config)
        };

        ExtractionEngineBadgeText = engine;
        ExtractionEngineBadgeAppearance = engine switch
        {
            "PaddleOCR" => "Success",
            "Auto" or "Tự động" => "Caution",
            _ => "Secondary"
        };

        ExtractionEngineBadgeTooltip = $"Engine OCR đang đọc: {engine} (cơ sở dữ liệu cục bộ). Mở Cài đặt trang chính để thay đổi.";
    }

    partial void OnSelectedMetadataTemplateChanged(MetadataTemplate? value)
    {
        // A template that needs QR flags cannot stay selected without the Barcode feature, so the
        // selection is rolled back before any fields are built.
        if (value != null && value.RequiresQrFlag && !_licenseManager.IsFeatureAllowed("Barcode"))
        {
            string message = _licenseManager.GetFeatureLockReason("Barcode");
            System.Windows.MessageBox.Show(message, "Giấy phép & Bản quyền", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            StatusText = message;

            // Fall back to the first template that does not require QR
            var fallback = MetadataTemplates.FirstOrDefault(t => !t.RequiresQrFlag);
            if (fallback != null)
            {
                // Writing the backing field instead of the property keeps the generated setter
                // from calling this handler again. The notification is raised by hand so bindings
                // show the fallback. If no template lacks the QR flag, nothing is changed.
                _selectedMetadataTemplate = fallback;
                OnPropertyChanged(nameof(SelectedMetadataTemplate));
            }
            return;
        }

        // Fields are rebuilt first so that validation checks the new template's fields.
        BuildMetadataFields(value);
        ValidateMetadata();
        if (SelectedBatch != null)
        {
            ScanRows = GetFilteredScanRows(SelectedBatch);
        }
    }

    // Trường của mẫu khi chưa chọn tài liệu; có tài liệu thì LoadMetadataForDocumentAsync dựng trường kèm giá trị đã lưu.
    private void BuildMetadataFields(MetadataTemplate? template)
    {
        // With a document selected, its own loader supplies the fields together with their saved
        // values, so this template-only rebuild must not overwrite them.
        if (SelectedDocument is not null) return;
        MetadataFields.Clear();
        // A null template clears the list. Fields are added in SortOrder with no value.
        foreach (var field in template?.Fields.OrderBy(f => f.SortOrder) ?? Enumerable.Empty<MetadataFieldDefinition>())
            MetadataFields.Add(new DynamicMetadataField(field, null));
    }

    private IReadOnlyList<PageViewModel> ScanRows { get; set; } = [];

    /// <summary>
    /// Returns a snapshot copy of `Pages`, so later changes to `Pages` do not alter the assigned
    /// rows.
    /// </summary>
    private IReadOnlyList<PageViewModel> GetFilteredScanRows(Batch batch) => Pages.ToList();

    // ===== Chip điểm ngắt tài liệu (DocumentBreakOverlay) =====
    partial void OnIsAutoDocumentBreakEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsBreakPointChipVisible));
        OnPropertyChanged(nameof(BreakMethodShortText));
        OnPropertyChanged(nameof(IsBreakQrKeyMissing));
        OnPropertyChanged(nameof(BreakQrKeyWarningText));
        // Without this guard, applying a loaded profile would save each loaded value back as if
        // the user had changed it.
        if (!_isLoadingBreakProfile)
        {
            SaveAppSettingAsync("AutoDocumentBreakEnabled", value ? "True" : "False", "Scan", "Bật/tắt tự động tách tài liệu theo điểm ngắt");
        }
    }
    /// <summary>
    /// Forcing the flag back to false runs this handler again with false, which reaches
    /// `NotifyBreakMethodChanged`. While a profile is loading, the flag is cleared without a
    /// dialog. The preset is refreshed so it matches the corrected flags.
    /// </summary>
    partial void OnIsBreakByQrSeparatorEnabledChanged(bool value) { if (value && !_licenseManager.IsFeatureAllowed("Barcode")) { IsBreakByQrSeparatorEnabled = false; if (!_isLoadingBreakProfile) { var lockMsg = _licenseManager.GetFeatureLockReason("Barcode"); StatusText = lockMsg; System.Windows.MessageBox.Show(lockMsg, RenreLin.Application.Services.LocalizationService.Instance["Bp.S057"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); RefreshBreakPresetFromFlags(); } return; } NotifyBreakMethodChanged(); }
    partial void OnIsBreakByPatchCodeEnabledChanged(bool value) { if (value && !_licenseManager.IsFeatureAllowed("Barcode")) { IsBreakByPatchCodeEnabled = false; if (!_isLoadingBreakProfile) { var lockMsg = _licenseManager.GetFeatureLockReason("Barcode"); StatusText = lockMsg; System.Windows.MessageBox.Show(lockMsg, RenreLin.Application.Services.LocalizationService.Instance["Bp.S057"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); RefreshBreakPresetFromFlags(); } return; } NotifyBreakMethodChanged(); }
    partial void OnIsBreakByBarcodeRuleEnabledChanged(bool value) { if (value && !_licenseManager.IsFeatureAllowed("Barcode")) { IsBreakByBarcodeRuleEnabled = false; if (!_isLoadingBreakProfile) { var lockMsg = _licenseManager.GetFeatureLockReason("Barcode"); StatusText = lockMsg; System.Windows.MessageBox.Show(lockMsg, RenreLin.Application.Services.LocalizationService.Instance["Bp.S057"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); RefreshBreakPresetFromFlags(); } return; } NotifyBreakMethodChanged(); }
    partial void OnIsBreakByTextRuleEnabledChanged(bool value) => NotifyBreakMethodChanged();
    partial void OnIsBreakByBlankPageEnabledChanged(bool value) => NotifyBreakMethodChanged();
    partial void OnIsBreakByFixedCountEnabledChanged(bool value) => NotifyBreakMethodChanged();
    partial void OnBreakBlankPageConsecutiveCountChanged(int value) => NotifyBreakMethodChanged();
    partial void OnBreakBlankPageDuplexGuardChanged(bool value) => NotifyBreakMethodChanged();
    /// <summary>
    /// Thresholds and page limits only mark the settings dirty, while the method toggles and counts
    /// above also refresh the method texts.
    /// </summary>
    partial void OnBreakAutoSplitThresholdChanged(double value) => MarkBreakSettingsDirty();
    partial void OnBreakAutoKeepThresholdChanged(double value) => MarkBreakSettingsDirty();
    partial void OnBreakMaxPagesPerDocumentChanged(int value) => MarkBreakSettingsDirty();
    partial void OnBreakMinPagesPerDocumentChanged(int value) => MarkBreakSettingsDirty();
    partial void OnBreakFixedPageCountChanged(int value) => NotifyBreakMethodChanged();
    partial void OnBreakBarcodePatternChanged(string value) => MarkBreakSettingsDirty();

    partial void OnBreakDocumentCountChanged(int value)
    {
        // The summary and chip visibility both depend on the document count, so both are
        // re-announced.
        OnPropertyChanged(nameof(BreakSummaryText));
        OnPropertyChanged(nameof(IsBreakPointChipVisible));
    }
    partial void OnBreakPendingReviewCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasBreakPointsNeedingReview));
        OnPropertyChanged(nameof(BreakReviewInfoText));
        OnPropertyChanged(nameof(IsBreakPointChipVisible));
    }
}
