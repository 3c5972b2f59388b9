using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Services;

/// <summary>Phân tích 1 trang: phát hiện phím tách, rỗng, giá trị nhận dạng nhanh.</summary>
public class PageAnalyzer
{
    private readonly BarcodeReader _barcodeReader;
    private readonly SeparatorDetector _separatorDetector;
    private readonly IOcrEngine? _ocrEngine;
    private readonly StructuredTextBreakDetector? _textBreakDetector;
    private const int QuickOcrMaxSide = 2000; // Downscale images > 2000px for quick OCR

    public PageAnalyzer(BarcodeReader barcodeReader, SeparatorDetector separatorDetector, IOcrEngine? ocrEngine = null,
        StructuredTextBreakDetector? textBreakDetector = null)
    {
        _barcodeReader = barcodeReader;
        _separatorDetector = separatorDetector;
        _ocrEngine = ocrEngine;
        _textBreakDetector = textBreakDetector;
    }

    public async Task<PageAnalysisResult> AnalyzeAsync(
        string imagePath,
        SeparationProfile profile,
        string? projectCode = null,
        bool textBreakCandidate = true,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new PageAnalysisResult();

        // 0. Tính file hash cho incremental cache
        result.FileHash = await ComputeFileHashAsync(imagePath, ct);

        // Load image once for both Blank and QuickOCR to mitigate duplicate IO and Decode RAM
        Image<Rgba32>? image = await TryLoadAnalysisImageAsync(imagePath, ct);
        try
        {
            // 1. Phát hiện trang trắng & layout (single pass)
            (double blankScore, string layoutHash) = image is null ? (0, "0000000000000000") : ComputeBlankAndLayout(image);
            result.BlankScore = blankScore;
            result.IsBlank = result.BlankScore >= profile.BlankPageThreshold;

            // 2. Quét phím tách (QR/PatchCode/Barcode)
            // Hiện tại skip ZXing Barcode cho trang trắng nếu BlankPageAsSeparator not true and no QR enabled
            bool needsBarcode = profile.EnableQrSeparator || profile.EnablePatchCodeSeparator ||
                                profile.EnableBarcodeSeparator || profile.EnableStructuredBarcodeSeparator;

            // The scan is skipped only for blank pages when blank-as-separator and every barcode
            // flag are off.
            if (!result.IsBlank || profile.BlankPageAsSeparator || needsBarcode)
            {
                result.SeparatorResult = _separatorDetector.Detect(imagePath, profile, projectCode);
                result.BarcodeScanPerformed = result.SeparatorResult.ScanPerformed;
            }

            // 2b. Text-codec breaks (structured header QR / box labels) — OCR parse on candidates only.
            // Independent of Barcode/QR flags: a document type break may have no barcode.
            result.WasTextBreakCandidate = textBreakCandidate
                && profile.EnableTextSeparator
                && _textBreakDetector is not null
                && _textBreakDetector.IsAvailable
                && (result.SeparatorResult is null || !result.SeparatorResult.IsSeparator);

            if (result.WasTextBreakCandidate)
            {
                var rules = StructuredTextBreakDetector.ParseRules(profile.TextBreakRulesJson);
                // With no rules, TextBreakMatches stays an empty list.
                if (rules.Count > 0)
                {
                    result.TextBreakMatches = await _textBreakDetector!.DetectAsync(
                        imagePath, rules, profile.MinOcrConfidenceForSignal, ct);
                }
            }

            // Gán mã/loại tài liệu gợi ý từ payload phím tách hoặc break match có độ ưu tiên cao nhất.
            ApplyBreakDirective(result);

            SeparatorDetectionResult? sep = result.SeparatorResult;
            bool isExplicitSeparator = sep?.IsSeparator == true;

            // 3. Heuristic offline: trang trắng đậm (vượt ngưỡng thêm 1.5) -> bỏ qua Quick OCR
            bool isAllWhiteSpacer = result.IsBlank && (result.BlankScore >= profile.BlankPageThreshold + 1.5);
            bool hasNoText = result.IsBlank;

            // 4. Quick OCR chạy cho trang trắng chưa chắc chắn HOẶC khi có cấu hình trường nhận dạng
            bool hasIdentifierFields = !string.IsNullOrWhiteSpace(profile.IdentityFieldsJson);
            bool shouldRunQuickOcr = !isExplicitSeparator && !isAllWhiteSpacer &&
                                     _ocrEngine?.IsInitialized == true &&
                                     (hasNoText || hasIdentifierFields);

            if (shouldRunQuickOcr)
            {
                try
                {
                    var quickOcrProfile = new OcrProfile
                    {
                        Languages = "vie+eng",
                        PageSegmentationMode = 3 // Fully automatic page segmentation
                    };

                    OcrResult quickResult;
                    // The downscaled in-memory copy is used only when no identifier fields are
                    // configured. Identifier extraction reads the full-resolution file.
                    if (!hasIdentifierFields && image is not null)
                    {
                        quickResult = await RecognizeDownscaledAsync(image, quickOcrProfile, ct);
                    }
                    else
                    {
                        quickResult = await _ocrEngine!.RecognizeAsync(imagePath, quickOcrProfile, ct);
                    }

                    if (quickResult.Success)
                    {
                        result.QuickOcrText = quickResult.FullText;
                        result.OcrConfidence = quickResult.MeanConfidence;
                    }
                }
                catch
                {
                    // Ignore quick OCR errors, fallback to pure blank detection
                }
            }

            // Downgrade IsBlank nếu trích xuất OCR ra được chữ đủ độ tin cậy (Vd: form có tiêu đề)
            if (result.IsBlank && !string.IsNullOrWhiteSpace(result.QuickOcrText))
            {
                var cleanText = result.QuickOcrText.Trim();
                // The trimmed text must be over 20 characters. A null confidence makes the
                // comparison false, so IsBlank stays true.
                if (cleanText.Length > 20 && result.OcrConfidence >= 60) 
                {
                    result.IsBlank = false;
                }
            }

            // Thực hiện trích xuất identifiers từ Quick OCR theo cấu hình trường nhận dạng
            if (!string.IsNullOrEmpty(result.QuickOcrText) && !string.IsNullOrEmpty(profile.IdentityFieldsJson))
            {
                try
                {
                    var fields = JsonSerializer.Deserialize<List<IdentityFieldConfig>>(profile.IdentityFieldsJson);
                    if (fields != null)
                    {
                        foreach (var field in fields)
                        {
                            // Only the first capture group is kept, and a pattern without a group
                            // yields nothing. A later field with the same name overwrites an
                            // earlier one.
                            var match = Regex.Match(result.QuickOcrText, field.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                            if (match.Success && match.Groups.Count > 1)
                            {
                                result.ExtractedIdentifiers[field.Name] = match.Groups[1].Value.Trim();
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore errors in regex parsing
                }
            }

            result.LayoutHash = layoutHash;
            sw.Stop();
            result.Duration = sw.Elapsed;

            return result;
        }
        finally
        {
            image?.Dispose();
        }
    }

    /// <summary>
    /// Sets the suggested document code and type: from the separator payload first (its "code"
    /// metadata entry, else the project code), then the highest-priority barcode break,
    /// then the highest-priority accepted text break.
    /// </summary>
    private static void ApplyBreakDirective(PageAnalysisResult result)
    {
        var payload = result.SeparatorResult?.Payload;
        if (payload != null)
        {
            result.SuggestedDocumentType = payload.DocumentType;
            result.SuggestedDocumentCode = payload.Metadata is not null
                && payload.Metadata.TryGetValue("code", out var code)
                    ? code
                    : payload.ProjectCode;
            return;
        }

        // Barcode breaks are not filtered by decision, unlike text breaks below. OrderByDescending
        // is stable, so on equal priority the first match wins.
        var barcodeBreak = result.SeparatorResult?.BarcodeBreakMatches
            .OrderByDescending(m => m.Rule.Priority)
            .FirstOrDefault();
        if (barcodeBreak is not null)
        {
            result.SuggestedDocumentCode = barcodeBreak.Code;
            result.SuggestedDocumentType = barcodeBreak.DocumentType;
            return;
        }

        var textBreak = result.TextBreakMatches
            .Where(m => m.Decision == SignalDecision.Accept)
            .OrderByDescending(m => m.Rule.Priority)
            .FirstOrDefault();
        if (textBreak is not null)
        {
            result.SuggestedDocumentCode = textBreak.Code;
            result.SuggestedDocumentType = textBreak.DocumentType;
        }
    }

    private static async Task<Image<Rgba32>?> TryLoadAnalysisImageAsync(string imagePath, CancellationToken ct)
    {
        try
        {
            // Any load or decode failure becomes null, and the caller falls back to defaults.
            return await Image.LoadAsync<Rgba32>(imagePath, ct);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recognize pre-loaded image by downscaling a clone (QuickOcrMaxSide cap) for speed,
    /// reusing already loaded image instead of reading hard drive and decoding twice.
    /// </summary>
    private async Task<OcrResult> RecognizeDownscaledAsync(
        Image<Rgba32> image,
        OcrProfile profile,
        CancellationToken ct)
    {
        using var copy = image.Clone(context =>
        {
            // ResizeMode.Max keeps the aspect ratio. For example, 4960x7016 becomes about
            // 1414x2000. Smaller images are only grayscaled.
            if (Math.Max(image.Width, image.Height) > QuickOcrMaxSide)
            {
                context.Resize(new ResizeOptions
                {
                    Size = new Size(QuickOcrMaxSide, QuickOcrMaxSide),
                    Mode = ResizeMode.Max
                });
            }
            context.Grayscale();
        });

        using var stream = new MemoryStream();
        await copy.SaveAsync(stream, new PngEncoder(), ct);
        // The copy is handed to the engine as PNG-encoded bytes, not as a file path.
        return await _ocrEngine!.RecognizeAsync(stream.ToArray(), profile, ct);
    }

    /// <summary>Tính SHA256 hash của file để phục vụ incremental cache.</summary>
    private static async Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        await using var stream = File.OpenRead(filePath);
        var bytes = await sha.ComputeHashAsync(stream, ct);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Runs blank-page (interior whiteness) and layout-hash (16-cell ink profile) analysis in
    /// ONE pixel pass — a full-page scan is dozens of megapixels, so the previously separate
    /// passes traversed that data twice per page.
    /// </summary>
    private static (double BlankScore, string LayoutHash) ComputeBlankAndLayout(Image<Rgba32> image)
    {
        try
        {
            int marginX = Math.Max(1, image.Width / 20);
            int marginY = Math.Max(1, image.Height / 20);
            // The margins are 5% per side. For example, 2480x3508 gives x0=124 and y0=175, so the
            // interior is 2232x3158.
            int x0 = Math.Min(marginX, image.Width / 2 - 1);
            int y0 = Math.Min(marginY, image.Height / 2 - 1);
            int x1 = image.Width - x0;
            int y1 = image.Height - y0;

            long interiorPixels = (long)(x1 - x0) * (y1 - y0);
            long whitePixels = 0;

            int cellW = image.Width / 4, cellH = image.Height / 4;
            var densities = new int[16];
            bool hasLayoutCells = cellW > 0 && cellH > 0;

            if (hasLayoutCells)
            {
                image.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < accessor.Height; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        // Clamping to 3 folds the leftover rows into the last cell when the height
                        // is not divisible by 4. The column index does the same.
                        int cy = Math.Min(y / cellH, 3);
                        bool inInterior = y >= y0 && y < y1;

                        for (int x = 0; x < row.Length; x++)
                        {
                            var pixel = row[x];
                            // Luminance: 0.299 * R + 0.587 * G + 0.114 * B
                            int lum = (int)(0.299 * pixel.R + 0.587 * pixel.G + 0.114 * pixel.B);

                            if (lum < 128) // Ink found -> layout density
                                densities[(cy * 4) + Math.Min(x / cellW, 3)]++;

                            // White pixel interior check for blank scoring
                            if (inInterior && x >= x0 && x < x1 && lum > 240)
                                whitePixels++;
                        }
                    }
                });
            }
            else
            {
                // Image too small for the 4x4 layout grid — blank score only.
                image.ProcessPixelRows(accessor =>
                {
                    // Bounds are also checked against the accessor, because tiny images can give
                    // margins outside the image.
                    for (int y = y0; y < y1 && y < accessor.Height; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = x0; x < x1 && x < row.Length; x++)
                        {
                            var pixel = row[x];
                            int lum = (int)(0.299 * pixel.R + 0.587 * pixel.G + 0.114 * pixel.B);
                            if (lum > 240)
                                whitePixels++;
                        }
                    }
                });
            }

            // Example: 6,000,000 white pixels out of 7,048,656 interior pixels gives a score of
            // about 85.1.
            double blankScore = interiorPixels > 0
                ? ((double)whitePixels / interiorPixels) * 100.0
                : 0.0;

            var layoutHash = "0000000000000000";
            if (hasLayoutCells)
            {
                int maxDensity = densities.Max();
                // This avoids division by zero. A page with no ink gets an all-zero hash.
                if (maxDensity == 0) maxDensity = 1;
                // Each cell is scaled from 0 to 9 relative to the densest cell. For example, 500
                // ink pixels against a maximum of 1000 gives 4.
                layoutHash = string.Concat(densities.Select(d => ((d * 9) / maxDensity).ToString()));
            }

            return (blankScore, layoutHash);
        }
        catch
        {
            // Any failure gives the same values as an image that could not be loaded.
            return (0.0, "0000000000000000");
        }
    }

    /// <summary>
    /// Hash 4x4 ma trận màu đen để phân biệt loại giấy/hình thức (Layout Fingerprint).
    /// </summary>
    private static string ComputeLayoutHash(Image<Rgba32> image) => ComputeBlankAndLayout(image).LayoutHash;
}

/// <summary>Context cho Page Renaming Engine.</summary>
public sealed class PageNamingContext
{
    public string DocumentCode { get; init; } = string.Empty;
    public string DocumentTitle { get; init; } = string.Empty;
    public string ProjectCode { get; init; } = string.Empty;
    public string BatchCode { get; init; } = string.Empty;
    public string DocumentType { get; init; } = string.Empty;
    /// <summary>
    /// Local time, taken when the context is created.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public int SequenceNumber { get; init; } = 1;

    /// <summary>Các giá trị adaptive trường metadata dynamic (VD: So_HD, So_Phieu, Ma_SP, ...)</summary>
    public IReadOnlyDictionary<string, string>? MetadataFields { get; init; }
    /// <summary>Text trích xuất từ page-level OCR (optional cho page naming chính xác)</summary>
    public string? OcrText { get; init; }
}

/// <summary>Gợi ý tiêu đề page-level.</summary>
public sealed record PageTitleSuggestion(string Title, double Confidence, string Evidence)
{
    /// <summary>
    /// A whitespace-only title counts as having no title.
    /// </summary>
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
}
