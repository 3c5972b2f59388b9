using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenreLin.Domain.Licensing;

/// <summary>
/// Chuẩn danh mục cấu phần DocScan Server. 
/// Mọi tính năng phải được đồng bộ tại đây trước khi map ra Desktop UI hoặc Web Portal UI để tránh lệch trạng thái kích hoạt.
/// </summary>
public static class FeatureCatalog
{
    // Danh sách cấu phần chuẩn (Canonical Codes)
    public const string Scan = "Scan";
    public const string OcrBasic = "OcrBasic";
    public const string OcrPaddle = "OcrPaddle";
    public const string ExportPdf = "ExportPdf";
    public const string ExportData = "ExportData";
    public const string Barcode = "Barcode";
    public const string Search = "Search";
    public const string BatchProcessing = "BatchProcessing";
    public const string Customization = "Customization";   // QC / Metadata
    public const string BackupRestore = "BackupRestore";
    public const string DigitalSignature = "DigitalSignature"; // Signature

    // Mô tả tên hiển thị theo chuẩn doanh nghiệp
    public static string GetDisplayName(string featureCode)
    {
        if (string.IsNullOrWhiteSpace(featureCode)) return string.Empty;

        // Alias and legacy codes map to the same names as their canonical codes, so keep this
        // table, ExpandToCanonical and CatalogItems in step. Unknown codes come back untrimmed,
        // exactly as passed in.
        return featureCode.Trim().ToUpperInvariant() switch
        {
            "SCAN" => "Quét tài liệu TWAIN/WIA (Scan)",
            "OCRBASIC" => "OCR cơ bản (Tesseract OCR)",
            "OCRPADDLE" => "OCR tiếng Việt AI (PaddleOCR)",
            "OCR" => "Nhận dạng chữ OCR tiếng Việt (OCR)",
            "EXPORTPDF" or "PDF_EXPORT" => "Xuất PDF / Searchable PDF",
            "EXPORTDATA" or "EXPORT_DATA" => "Xuất dữ liệu Excel / Word / CSV",
            "BARCODE" => "Phân tách Barcode / QR Code",
            "REPOSITORY" or "SEARCH" => "Tìm kiếm toàn văn FTS5",
            "CLIENT_SYNC" or "BATCHPROCESSING" or "BATCH" => "Xử lý hàng loạt Worker nền",
            "CUSTOMIZATION" or "QC" => "Cấu hình Metadata & Phân loại",
            "BACKUPRESTORE" => "Sao lưu & Khôi phục tự động",
            "SIGNATURE" or "DIGITALSIGNATURE" or "DIGITAL_SIGNATURE" => "Ký số tài liệu điện tử (CA)",
            _ => featureCode
        };
    }

    /// <summary>
    /// Giải nén, expand các mã tính năng tổng quát (ví dụ "OCR") thành các mã gốc cấp dưới (OcrBasic, OcrPaddle)
    /// hoặc chuẩn hóa các mã "Legacy" (PDF_EXPORT, REPOSITORY, CLIENT_SYNC...) sang mã hiện tại của Catalog.
    /// </summary>
    public static IReadOnlyList<string> ExpandToCanonical(string rawFeature)
    {
        if (string.IsNullOrWhiteSpace(rawFeature)) return Array.Empty<string>();

        // "OCR" expands to both OCR engines. Unknown codes pass through trimmed, with their
        // original casing.
        return rawFeature.Trim().ToUpperInvariant() switch
        {
            "SCAN" => new List<string> { Scan },
            "OCRBASIC" => new List<string> { OcrBasic },
            "OCRPADDLE" => new List<string> { OcrPaddle },
            "OCR" => new List<string> { OcrBasic, OcrPaddle },
            "EXPORTPDF" or "PDF_EXPORT" => new List<string> { ExportPdf },
            "EXPORTDATA" or "EXPORT_DATA" => new List<string> { ExportData },
            "BARCODE" => new List<string> { Barcode },
            "REPOSITORY" or "SEARCH" => new List<string> { Search },
            "CLIENT_SYNC" or "BATCHPROCESSING" or "BATCH" => new List<string> { BatchProcessing },
            "CUSTOMIZATION" or "QC" => new List<string> { Customization },
            "BACKUPRESTORE" => new List<string> { BackupRestore },
            "SIGNATURE" or "DIGITALSIGNATURE" or "DIGITAL_SIGNATURE" => new List<string> { DigitalSignature },
            _ => new List<string> { rawFeature.Trim() }
        };
    }

    /// <summary>
    /// Kiểm tra xem một tính năng có thực sự được kích hoạt trong danh sách enabled features hay không,
    /// xử lý đối chiếu thông minh giữa Canonical keys và Legacy keys.
    /// </summary>
    public static bool IsFeatureEnabled(IEnumerable<string?>? enabledFeatures, string requestedFeature)
    {
        // A null list or a blank request never counts as enabled.
        if (enabledFeatures == null || string.IsNullOrWhiteSpace(requestedFeature)) return false;

        var reqCanonical = ExpandToCanonical(requestedFeature);
        if (reqCanonical.Count == 0) return false;

        var activeCanonical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var feat in enabledFeatures)
        {
            // Null or blank entries expand to nothing, so they are skipped instead of throwing.
            // The set is case-insensitive, so unknown pass-through codes match in any casing.
            foreach (var c in ExpandToCanonical(feat!))
            {
                activeCanonical.Add(c);
            }
        }

        // Any overlap is enough. Requesting "OCR" is true when only OcrBasic is enabled, and
        // requesting PDF_EXPORT is true when ExportPdf is.
        return reqCanonical.Any(activeCanonical.Contains);
    }

    /// <summary>
    /// Cấu hình tính năng cơ bản mặc định đi kèm cho từng cấp bậc gói licence khi cấp phát từ Portal Admin.
    /// </summary>
    public static List<string> GetDefaultFeaturesForTier(string? tier)
    {
        // A null or unrecognised tier gets the same three features as BASIC. TRIAL and the
        // enterprise/server tiers get the full catalogue, while PRO and OEM share one list.
        return tier?.Trim().ToUpperInvariant() switch
        {
            "TRIAL" or "TRL" => new List<string>(11)
            {
                Scan,
                OcrBasic,
                OcrPaddle,
                ExportPdf,
                ExportData,
                Barcode,
                Search,
                BatchProcessing,
                Customization,
                BackupRestore,
                DigitalSignature
            },
            "BASIC" or "BSC" or "STANDARD" => new List<string>(3)
            {
                Scan,
                OcrBasic,
                ExportPdf
            },
            "PRO" or "PROFESSIONAL" => new List<string>(8)
            {
                Scan,
                OcrBasic,
                OcrPaddle,
                ExportPdf,
                ExportData,
                Barcode,
                Search,
                Customization
            },
            "OEM" or "SCANNERBUNDLED" or "SCANNER-BUNDLED" => new List<string>(8)
            {
                Scan,
                OcrBasic,
                OcrPaddle,
                ExportPdf,
                ExportData,
                Barcode,
                Search,
                Customization
            },
            "ENT" or "SRV" or "ENTERPRISE" or "SERVER" or "CENTRALSERVER" => new List<string>(11)
            {
                Scan,
                OcrBasic,
                OcrPaddle,
                ExportPdf,
                ExportData,
                Barcode,
                Search,
                BatchProcessing,
                Customization,
                BackupRestore,
                DigitalSignature
            },
            _ => new List<string>(3)
            {
                Scan,
                OcrBasic,
                ExportPdf
            }
        };
    }

    /// <summary>
    /// Tính số tháng thời hạn dựa trên ngày bắt đầu (hoặc now) và ngày hết hạn.
    /// Nhận diện các bín (bin) chu kỳ tháng chuẩn (1M, 3M, 6M, 12M, 24M, 36M) để chống rác chuỗi vụn vặt.
    /// Trả về 0 nếu không đặt hạn (Perpetual).
    /// </summary>
    public static int CalculateDurationMonths(DateTime? validFrom, DateTime? validUntil)
    {
        // No end date means perpetual and yields 0.
        if (validUntil == null) return 0;

        // Without a start, the current UTC time is used. Only the dates are compared, so the time
        // of day is ignored.
        var start = validFrom ?? DateTime.UtcNow;
        var diffDays = (validUntil.Value.Date - start.Date).TotalDays;

        // An end on or before the start also yields 0, the same value as perpetual.
        if (diffDays <= 0) return 0;

        // Phân loại các chu kỳ gói phần mềm tiêu chuẩn theo khoảng dung sai
        if (diffDays >= 350 && diffDays <= 380) return 12;
        // These bins and the 12-month one above do not overlap, so their order does not change the
        // result. For example, 365 days gives 12 and 730 gives 24.
        if (diffDays >= 715 && diffDays <= 745) return 24;
        if (diffDays >= 1080 && diffDays <= 1110) return 36;
        if (diffDays >= 170 && diffDays <= 195) return 6;
        if (diffDays >= 80 && diffDays <= 100) return 3;
        // Everything from 1 to 35 days counts as one month.
        if (diffDays <= 35) return 1; // Gói dùng thử / test ngắn hạn

        // Tính xấp xỉ theo tháng (30.4375 ngày mỗi tháng) cho các chu kỳ cắt oằn linh hoạt khác
        var monthsApprox = (int)Math.Round(diffDays / 30.4375);
        // Days outside every bin are rounded to months of 30.4375 days. 50 days gives 1.64,
        // rounded to 2, and 250 days gives 8.
        return Math.Max(1, monthsApprox);
    }

    /// <summary>
    /// Xây dựng mã sản phẩm định danh (Product SKU) gắn vào Tag License, hỗ trợ cả License thiết bị lấy thời hạn ngày cụ thể (ví dụ 'VHD-ENT-03M-50U' hoặc 'VHD-TRL-07D').
    /// Với ScannerBundled/OEM trả về mã OEM vĩnh viễn kèm mã hãng máy scan (nếu có).
    /// </summary>
    public static string? BuildSkuCode(string? tier, bool isScannerBundled, DateTime? validFrom, DateTime? validUntil, int maxDevices = 1, string? scannerVendor = null)
    {
        return BuildSkuCode(tier, isScannerBundled, validFrom, validUntil, maxDevices, scannerVendor, null);
    }

    /// <summary>
    /// Page suffix example: maxPages 500 gives "-500P", or "-500PD" when the limit is daily. Zero
    /// or null adds nothing.
    /// </summary>
    public static string? BuildSkuCode(string? tier, bool isScannerBundled, DateTime? validFrom, DateTime? validUntil, int maxDevices, string? scannerVendor, int? maxPages, bool isDailyPageLimit = false)
    {
        // Mã hậu tố giới hạn trang tài liệu theo chu kỳ ngày (PD) hoặc tháng (P) cho Hạn mức
        string pageSuffix = maxPages.HasValue && maxPages.Value > 0 
            ? (isDailyPageLimit ? $"-{maxPages.Value}PD" : $"-{maxPages.Value}P") 
            : string.Empty;

        // Scanner-bundled wins over any tier and ignores all dates, so this SKU always ends in
        // PERP.
        if (isScannerBundled || string.Equals(tier?.Trim(), "OEM", StringComparison.OrdinalIgnoreCase) || string.Equals(tier?.Trim(), "ScannerBundled", StringComparison.OrdinalIgnoreCase))
        {
            var vendorCode = NormalizeVendorCode(scannerVendor);
            // Example: vendor "ab-12" normalises to AB12, giving "VHD-OEM-AB12-PERP". A blank
            // vendor drops that segment.
            var oemBase = string.IsNullOrEmpty(vendorCode) ? "VHD-OEM-PERP" : $"VHD-OEM-{vendorCode}-PERP";
            return oemBase + pageSuffix;
        }

        // An unknown or null tier is labelled PRO.
        string prefix = tier?.Trim().ToUpperInvariant() switch
        {
            "BASIC" or "STANDARD" or "BSC" => "VHD-BSC",
            "PRO" or "PROFESSIONAL" => "VHD-PRO",
            "ENT" or "ENTERPRISE" => "VHD-ENT",
            "SRV" or "SERVER" or "CENTRALSERVER" => "VHD-SRV",
            "TRIAL" or "TRL" => "VHD-TRL",
            "PGQ" or "PAGEQUOTA" => "VHD-PGQ",
            _ => "VHD-PRO"
        };

        // Trial SKUs never end in PERP. No end date gives 0 months and therefore VHD-TRL-30D.
        if (prefix == "VHD-TRL")
        {
            // Phân biệt Demo thử nghiệm 7 ngày hoặc 30 ngày dựa trên thời hạn
            if (validFrom.HasValue && validUntil.HasValue)
            {
                var diffDays = (validUntil.Value.Date - validFrom.Value.Date).TotalDays;
                // A gap of up to 8 days is a 7-day demo. This needs both dates, unlike the month
                // calculation, which falls back to now.
                if (diffDays <= 8)
                {
                    return "VHD-TRL-07D" + pageSuffix;
                }
            }

            int monthlyDuration = CalculateDurationMonths(validFrom, validUntil);
            var trlCode = monthlyDuration <= 1 ? "VHD-TRL-30D" : $"VHD-TRL-{monthlyDuration:D2}M";
            return trlCode + pageSuffix;
        }

        int duration = CalculateDurationMonths(validFrom, validUntil);
        // Perpetual and already-expired ranges both produce PERP.
        string suffix = duration <= 0 ? "PERP" : $"{duration:D2}M";

        // The device count appears only for ENT with 2 to 99998 devices, e.g. "VHD-ENT-03M-50U".
        // Other counts are left out of the code.
        if (prefix == "VHD-ENT" && maxDevices > 1 && maxDevices < 99999)
        {
            return $"{prefix}-{suffix}-{maxDevices}U" + pageSuffix;
        }

        return prefix + "-" + suffix + pageSuffix;
    }

    /// <summary>
    /// Blank input gives an empty string, not null. A comma- or semicolon-separated list becomes
    /// one code when every entry normalises alike, and MULTI otherwise.
    /// </summary>
    private static string? NormalizeVendorCode(string? rawVendor)
    {
        if (string.IsNullOrWhiteSpace(rawVendor))
        {
            return string.Empty;
        }

        if (rawVendor.Contains(',') || rawVendor.Contains(';'))
        {
            var tokens = rawVendor
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeSingleVendorToken)
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (tokens.Count == 0)
            {
                return string.Empty;
            }

            if (tokens.Count == 1)
            {
                return tokens[0];
            }

            return "MULTI";
        }

        return NormalizeSingleVendorToken(rawVendor);
    }

    private static string? NormalizeSingleVendorToken(string? rawVendor)
    {
        if (string.IsNullOrWhiteSpace(rawVendor))
        {
            return string.Empty;
        }

        var raw = rawVendor.Trim();
        // Keeps only letters and digits, upper-cased, so " ab-12 " becomes "AB12".
        var chars = raw
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray();

        if (chars.Length == 0)
        {
            return string.Empty;
        }

        var normalized = new string(chars);
        // Capped at 10 characters, so two vendors that share their first 10 characters produce the
        // same code.
        return normalized.Length <= 10 ? normalized : normalized.Substring(0, 10);
    }

    /// <summary>
    /// Always returns a non-empty list. Blank, invalid or null JSON, or a list that expands to
    /// nothing, falls back to the tier defaults.
    /// </summary>
    public static List<string> ParseAndNormalizeFeatures(string? featuresJson, string? tier)
    {
        List<string> parsedFeatures;

        try
        {
            parsedFeatures = !string.IsNullOrWhiteSpace(featuresJson)
                ? JsonSerializer.Deserialize<List<string>>(featuresJson) ?? GetDefaultFeaturesForTier(tier)
                : GetDefaultFeaturesForTier(tier);
        }
        catch
        {
            parsedFeatures = GetDefaultFeaturesForTier(tier);
        }

        // Legacy codes are rewritten to canonical ones here. Distinct is case-sensitive, so
        // unknown codes that differ only in case are both kept.
        var normalized = parsedFeatures
            .SelectMany(ExpandToCanonical)
            .Distinct()
            .ToList();

        return normalized.Count > 0 ? normalized : GetDefaultFeaturesForTier(tier);
    }

    /// <summary>
    /// Danh sách danh mục cấu phần Canonical (Read-only docs).
    /// </summary>
    public static readonly IReadOnlyList<string> AllFeatures = new[]
    {
        Scan,
        OcrBasic,
        OcrPaddle,
        ExportPdf,
        ExportData,
        Barcode,
        Search,
        BatchProcessing,
        Customization,
        BackupRestore,
        DigitalSignature
    };

    /// <summary>
    /// Chi tiết danh sách kèm mô tả hiển thị thân thiện cho UI tick Desktop và Portal Admin.
    /// </summary>
    public record FeatureItem(string Code, string Name, string Group);

    /// <summary>
    /// These names repeat the GetDisplayName text, so change both together.
    /// </summary>
    public static readonly IReadOnlyList<FeatureItem> CatalogItems = new[]
    {
        new FeatureItem(Scan, "Quét tài liệu TWAIN/WIA (Scan)", "Cơ bản"),
        new FeatureItem(OcrBasic, "OCR cơ bản (Tesseract OCR)", "Cơ bản"),
        new FeatureItem(ExportPdf, "Xuất PDF / Searchable PDF", "Cơ bản"),

        new FeatureItem(OcrPaddle, "OCR tiếng Việt AI (PaddleOCR)", "Nâng cao (Pro)"),
        new FeatureItem(Barcode, "Phân tách Barcode / QR Code", "Nâng cao (Pro)"),
        new FeatureItem(ExportData, "Xuất dữ liệu Excel / Word / CSV", "Nâng cao (Pro)"),
        new FeatureItem(Search, "Tìm kiếm toàn văn FTS5", "Nâng cao (Pro)"),
        new FeatureItem(Customization, "Cấu hình Metadata & Phân loại", "Nâng cao (Pro)"),

        new FeatureItem(BatchProcessing, "Xử lý hàng loạt Worker nền", "Doanh nghiệp"),
        new FeatureItem(BackupRestore, "Sao lưu & Khôi phục tự động", "Doanh nghiệp"),
        new FeatureItem(DigitalSignature, "Ký số tài liệu điện tử (CA)", "Doanh nghiệp")
    };
}
