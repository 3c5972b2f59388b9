using System.Text.Json;
using System.Text.RegularExpressions;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

/// <summary>
/// Outcome of SeparationProfileValidator.Check. Errors make IsValid false and block saving;
/// warnings are shown to the user but never block a save.
/// </summary>
public sealed class ProfileValidationResult
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public bool IsValid => Errors.Count == 0;
    public bool HasWarnings => Warnings.Count > 0;
}

/// <summary>
/// Checks a profile's stored shape: ranges, threshold order, regex syntax and JSON syntax. It does
/// not check what the rules mean.
/// </summary>
public static class SeparationProfileValidator
{
    /// <summary>
    /// Returns every problem found instead of stopping at the first one. Messages are in English or
    /// Vietnamese, following the current UI language.
    /// </summary>
    public static ProfileValidationResult Check(SeparationProfile p)
    {
        var r = new ProfileValidationResult();
        var en = LocalizationService.Instance.IsEnglish;

        if (string.IsNullOrWhiteSpace(p.Name))
            r.Errors.Add(en ? "Profile name is required." : "Tên hồ sơ tách là bắt buộc.");
        // Threshold order is compared only when both values are inside 0..1, so one bad input
        // gives one error. For example, keep 0.15 with split 0.85 passes, while keep 0.85 with
        // split 0.85 fails.
        if (p.AutoKeepThreshold < 0 || p.AutoKeepThreshold > 1 || p.AutoSplitThreshold < 0 || p.AutoSplitThreshold > 1)
            r.Errors.Add(en ? "Thresholds must be between 0 and 1." : "Ngưỡng phải nằm trong khoảng 0 đến 1.");
        else if (p.AutoKeepThreshold >= p.AutoSplitThreshold)
            r.Errors.Add(en ? "Auto-keep threshold must be lower than auto-split threshold." : "Ngưỡng tự giữ phải nhỏ hơn ngưỡng tự tách.");
        if (p.MinOcrConfidenceForSignal < 0 || p.MinOcrConfidenceForSignal > 100)
            r.Errors.Add(en ? "Minimum OCR confidence must be between 0 and 100." : "Độ tin cậy OCR tối thiểu phải từ 0 đến 100.");
        if (p.BlankPageThreshold < 0 || p.BlankPageThreshold > 100)
            r.Errors.Add(en ? "Blank page threshold must be between 0 and 100." : "Ngưỡng trang trắng phải từ 0 đến 100.");
        if (p.MinPagesPerDocument < 1)
            r.Errors.Add(en ? "Minimum pages per document must be at least 1." : "Số trang tối thiểu mỗi tài liệu phải ít nhất là 1.");
        // A maximum of 0 skips this comparison, so it never conflicts with the minimum.
        if (p.MaxPagesPerDocument > 0 && p.MaxPagesPerDocument < p.MinPagesPerDocument)
            r.Errors.Add(en ? "Maximum pages per document is lower than the minimum." : "Số trang tối đa mỗi tài liệu nhỏ hơn số tối thiểu.");
        if (p.FixedPageCount < 0)
            r.Errors.Add(en ? "Fixed page count cannot be negative." : "Số trang cố định không được âm.");

        if (!string.IsNullOrWhiteSpace(p.BarcodeSeparatorPattern))
        {
            // The Regex is built only to validate the pattern. Bad syntax throws
            // ArgumentException, which includes RegexParseException.
            try { _ = new Regex(p.BarcodeSeparatorPattern); }
            catch (ArgumentException) { r.Errors.Add(en ? "Barcode pattern is not a valid regular expression." : "Mẫu mã vạch không phải biểu thức chính quy hợp lệ."); }
        }

        CheckJson(r, en, p.HardSplitRulesJson, "HardSplitRules");
        CheckJson(r, en, p.HardKeepRulesJson, "HardKeepRules");
        CheckJson(r, en, p.SoftSignalWeightsJson, "SoftSignalWeights");
        CheckJson(r, en, p.IdentityFieldsJson, "IdentityFields");
        CheckJson(r, en, p.DocumentTypeOverridesJson, "DocumentTypeOverrides");
        CheckJson(r, en, p.TextBreakRulesJson, "TextBreakRules");
        CheckJson(r, en, p.StructuredBarcodeRulesJson, "StructuredBarcodeRules");
        CheckJson(r, en, p.SeparatorRoiJson, "SeparatorRoi");

        // A fixed page count above zero counts as a separation method, just like the toggles.
        var anySeparator = p.EnableQrSeparator || p.EnablePatchCodeSeparator || p.EnableBarcodeSeparator
                           || p.EnableStructuredBarcodeSeparator || p.EnableTextSeparator || p.BlankPageAsSeparator
                           || p.FixedPageCount > 0;
        if (!anySeparator)
            r.Warnings.Add(en ? "No separation method is enabled: each batch stays one document." : "Chưa bật phương thức tách nào: mỗi lô sẽ là một tài liệu.");
        // This is only a warning, because barcode rules may be added later.
        if (p.EnableBarcodeSeparator && string.IsNullOrWhiteSpace(p.BarcodeSeparatorPattern) && string.IsNullOrWhiteSpace(p.StructuredBarcodeRulesJson))
            r.Warnings.Add(en ? "Barcode separation is enabled without a pattern or rules." : "Đã bật tách theo mã vạch nhưng chưa có mẫu hoặc quy tắc.");

        return r;
    }

    private static void CheckJson(ProfileValidationResult r, bool en, string? json, string field)
    {
        // Empty or whitespace JSON means "not set" and is accepted.
        if (string.IsNullOrWhiteSpace(json)) return;
        // JsonDocument is disposed because it holds pooled buffers. Only the syntax is checked,
        // not the schema.
        try { using var _ = JsonDocument.Parse(json); }
        catch (JsonException) { r.Errors.Add(en ? $"{field}: invalid JSON." : $"{field}: JSON không hợp lệ."); }
    }
}
