using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services;

/// <summary>
/// Builds page names from token templates, cleans names into file-name form, makes them unique
/// within a set, and scores OCR lines to suggest a page title.
/// </summary>
public static class PageNamingService
{
    public const string DefaultTemplate = "Trang {seq}";

    /// <summary>Mẫu gợi ý khi tồn tại mã chứng từ: "HS-2026-001-003".</summary>
    public const string CodeTemplate = "{doc}-{seq:000}";

    public const int MaxNameLength = 120;

    private static readonly Regex TokenRegex = new(
        @"\{(?<name>[a-zA-Z_]+)(?:\s*:\s*(?<arg>[^{}]*))?\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// The list shown to users. ResolveToken also accepts aliases that are not listed here.
    /// </summary>
    public static IReadOnlyList<PageNameTokenInfo> AvailableTokens { get; } =
    [
        new("{seq}", "Số thứ tự trang trong tài liệu", "3"),
        new("{seq:000}", "Số thứ tự, độn 0 cho đủ số ký tự", "003"),
        new("{doc}", "Mã tài liệu", "HS-2026-001"),
        new("{title}", "Tiêu đề tài liệu", "Hồ sơ tiếp nhận"),
        new("{type}", "Loại tài liệu", "CCCD"),
        new("{project}", "Mã dự án", "DA01"),
        new("{batch}", "Mã lô quét", "LO-2026-01"),
        new("{date}", "Ngày quét", "09/10/2026"),
        new("{date:yyyyMMdd}", "Ngày quét theo định dạng tuỳ chọn", "20261009"),
        new("{field:ten_truong}", "Giá trị metadata theo tên nhãn (bỏ dấu, chữ thường)", "Nguyễn Văn A"),
        new("{ocr}", "Dòng tiêu đề tốt nhất tìm được trong nội dung OCR", "QUYẾT ĐỊNH Về việc…"),
    ];

    public static string BuildName(string? template, PageNamingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var effectiveTemplate = string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template!;
        var rendered = TokenRegex.Replace(
            effectiveTemplate,
            match =>
            {
                var name = match.Groups["name"].Value;
                var arg = match.Groups["arg"].Success ? match.Groups["arg"].Value.Trim() : null;
                // Unknown tokens and tokens whose value is null render as empty text. CleanUp then
                // removes the separators left behind, so "{doc}-{seq:000}" with no document code
                // and page 3 becomes "003".
                return ResolveToken(name, arg, context) ?? string.Empty;
            });

        return CleanUp(rendered);
    }

    /// <summary>
    /// Đưa tên file/tên trang về trạng thái an toàn tuyệt đối: bỏ ký tự cấm Windows, khoảng trắng
    /// thừa, vết dấu gạch thừa, giới hạn độ dài. Luôn trả về chuỗi không rỗng.
    /// </summary>
    public static string SanitizeFileName(string? rawName, string fallback = "Trang")
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return fallback;
        }

        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(rawName.Length);
        foreach (var ch in rawName)
        {
            // Control characters are dropped outright, not replaced with a space.
            if (ch < 32)
            {
                continue; // bỏ ký tự điều khiển
            }

            // Forbidden characters become spaces rather than being dropped, so words stay apart.
            // The forbidden set comes from the platform running the code.
            builder.Append(Array.IndexOf(invalid, ch) >= 0 ? ' ' : ch);
        }

        var cleaned = WhitespaceRegex.Replace(builder.ToString(), " ").Trim();
        // Trims edge dots, dashes and underscores: "...abc.-" becomes "abc".
        cleaned = cleaned.Trim('.', '-', '_', ' ');

        if (cleaned.Length == 0)
        {
            return fallback;
        }

        if (cleaned.Length > MaxNameLength)
        {
            // Cutting can expose a trailing separator, so trailing separators are trimmed again.
            cleaned = cleaned[..MaxNameLength].TrimEnd('.', '-', '_', ' ');
        }

        return cleaned.Length == 0 ? fallback : cleaned;
    }

    /// <summary>Bảo đảm tên không trùng trong tập đã dùng (so sánh không phân biệt hoa thường).</summary>
    public static string BuildUniqueName(string baseName, ISet<string> usedNames)
    {
        ArgumentNullException.ThrowIfNull(usedNames);
        var normalized = SanitizeFileName(baseName);
        // Duplicate detection uses the set's own comparer. The caller must build a
        // case-insensitive set to get case-insensitive uniqueness.
        if (usedNames.Add(normalized))
        {
            return normalized;
        }

        // Tries "name (2)" up to "name (9999)", then adds a 32-hex-digit GUID suffix.
        for (var index = 2; index < 10_000; index++)
        {
            var candidate = $"{normalized} ({index})";
            if (usedNames.Add(candidate))
            {
                return candidate;
            }
        }

        var fallback = $"{normalized} ({Guid.NewGuid():N})";
        // The GUID name is recorded too, so later calls see it as used.
        usedNames.Add(fallback);
        return fallback;
    }

    /// <summary>
    /// Đề xuất tiêu đề trang từ văn bản OCR của chính trang đó - chọn dòng ngắn, ít nhiễu (bỏ qua
    /// dòng quá dài, phần lớn số/dòng bảng biểu, dòng ngày/mã tinh) có khả năng là tiêu đề nhất.
    /// Chỉ là gợi ý; người dùng chọn có đưa vào khi áp dụng tên hay không.
    /// </summary>
    public static PageTitleSuggestion SuggestTitleFromOcr(string? ocrText, int maxLength = 60)
    {
        if (string.IsNullOrWhiteSpace(ocrText))
        {
            return new PageTitleSuggestion(null, 0, null);
        }

        // Only the first 15 non-empty lines are scored, each with its whitespace collapsed.
        var lines = ocrText
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => WhitespaceRegex.Replace(line, " ").Trim())
            .Where(line => line.Length > 0)
            .Take(15)
            .ToList();
        if (lines.Count == 0)
        {
            return new PageTitleSuggestion(null, 0, null);
        }

        // Starting at MinValue guarantees that the first line to pass the filters becomes the best
        // line.
        double bestScore = double.MinValue;
        string? bestRaw = null;
        string? bestReason = null;
        string? bestFallbackRaw = null;

        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var raw = lines[lineIndex];
            var normalized = VietnameseTextNormalizer.Normalize(raw);
            var lower = normalized.ToLowerInvariant();
            if (IsBoilerplate(lower) || IsPageFurniture(raw, lower) ||
                DateLikeRegex.IsMatch(raw) || DigitsOnlyRegex.IsMatch(raw) || normalized.Length < 3)
            {
                continue;
            }

            // The first line to pass the filters, whatever its score.
            bestFallbackRaw ??= raw; // dòng đầu không phải boilerplate dùng khi không có tín hiệu nào

            var score = 0d;
            string? reason = null;

            // Ưu tiên dòng chứa từ khoá tài liệu rõ ràng (cụ thể hơn mới xét).
            foreach (var (keyword, keywordScore) in TitleKeywords)
            {
                if (lower.Contains(keyword, StringComparison.Ordinal))
                {
                    score += keywordScore;
                    reason = $"từ khoá “{keyword}”";
                    break;
                }
            }

            // Dòng viết hoa chủ yếu thường là tiêu đề thủ tục hành chính.
            var letterCount = raw.Count(char.IsLetter);
            var upperCount = raw.Count(char.IsUpper);
            // For example, 6 upper-case letters out of 10 gives 0.6 and earns the bonus.
            var upperRatio = letterCount > 0 ? (double)upperCount / letterCount : 0;
            if (upperRatio >= 0.6)
            {
                score += 12;
            }

            // Có số hiệu/mã dạng "12/2026/QĐ-UBND" - gợi ý đây là tài liệu hành chính có số hiệu tinh.
            if (CodeLikeRegex.IsMatch(raw))
            {
                score += 8;
            }

            // Số hiệu hành chính đơn lẻ "Số: 12/..." là metadata, không phải tên trang.
            if (NumberLineRegex.IsMatch(raw))
            {
                score -= 6;
            }

            // Độ dài tiêu đề hợp lý (3..12 từ), không quá ngắn vô nghĩa hay quá dài thành đoạn văn.
            var wordCount = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            score += wordCount is >= 3 and <= 12 ? 10 : wordCount == 2 ? 5 : 0;

            if (raw.Length >= 10 && raw.Length <= maxLength)
            {
                score += 10;
            }
            else if (raw.Length >= 6)
            {
                score += 4;
            }
            else
            {
                score -= 4;
            }

            // Dòng xuất hiện sớm trong trang có xu hướng là tiêu đề hơn.
            score += lineIndex switch
            {
                0 => -12, // thường là quốc hiệu/Cơ quan ban hành
                <= 4 => 8,
                _ => 1,
            };

            if (score > bestScore)
            {
                bestScore = score;
                bestRaw = raw;
                bestReason = reason;
            }
        }

        // Below 20 points the first usable line is returned instead, but the confidence and reason
        // still come from the best-scoring line.
        var chosenRaw = bestScore >= 20 ? bestRaw : bestFallbackRaw;
        if (string.IsNullOrWhiteSpace(chosenRaw))
        {
            return new PageTitleSuggestion(null, 0, null);
        }

        // Cutting to maxLength - 1 characters and adding "…" keeps the title at maxLength
        // characters or fewer. maxLength must be at least 1 for this slice.
        var title = chosenRaw.Length > maxLength ? chosenRaw[..(maxLength - 1)].TrimEnd() + "…" : chosenRaw;
        // A score of 86 (keyword 46, upper case 12, words 10, length 10, code 8) gives 86/90 ≈
        // 0.956. Any score gives at least 0.2 and at most 0.98.
        var confidence = Math.Clamp(bestScore / 90d, 0.2, 0.98);
        return new PageTitleSuggestion(title, confidence, bestReason);
    }

    private static readonly string[] BoilerplatePhrases =
    [
        "cong hoa xa hoi chu nghia viet nam",
        "socialist republic of viet nam",
        "socialist republic of vietnam",
        "doc lap tu do hanh phuc",
        "doc lap - tu do - hanh phuc",
        "independence freedom happiness",
        "independence - freedom - happiness",
        "cong hoa xa hoi chu nghia",
        "unrestricted",
    ];

    // Từ khoá tên thủ tục/tài liệu hành chính phổ biến - dòng chứa các từ này thường là tiêu đề.
    // (keyword, điểm cộng) - cụ thể hơn thì điểm cao hơn.
    private static readonly (string Keyword, int Score)[] TitleKeywords =
    [
        ("quyet dinh", 46), ("nghi quyet", 46), ("chi thi", 44), ("thong tu", 44),
        ("cong van", 42), ("thong bao", 42), ("bien ban", 42), ("hop dong", 44),
        ("to trinh", 42), ("bao cao", 34), ("ke hoach", 34), ("de an", 34), ("phuong an", 32),
        ("giay phep", 40), ("chung nhan", 38), ("uy nhiem", 36), ("de nghi", 34),
        ("phieu", 30), ("hoa don", 36), ("bang ke", 30), ("danh sach", 28),
        ("ban tuong trinh", 36), ("don xin", 34), ("giay de nghi", 38),
        // Tài liệu tiếng Anh thường gặp - bổ sung để gợi ý tốt hơn trong thư viện đa ngôn ngữ.
        ("decision", 44), ("resolution", 44), ("circular", 42), ("notice", 40),
        ("contract", 44), ("agreement", 40), ("report", 32), ("plan", 30),
        ("invoice", 38), ("receipt", 34), ("certificate", 38), ("application", 30),
        ("proposal", 32), ("minutes", 36), ("memo", 28), ("statement", 30),
    ];

    /// <summary>
    /// Matches lines starting "so:", "No." and similar. The lines are matched as they were read.
    /// </summary>
    private static readonly Regex NumberLineRegex = new(
        @"^\s*(so|no|so:|no\.)\s*[:.]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches forms like "12/2026" or "QD-01", and runs of capitals followed by digits such as "HS
    /// 2026".
    /// </summary>
    private static readonly Regex CodeLikeRegex = new(
        @"\d{1,5}\s*[/-]\s*[A-Za-zĐ0-9]{2,}|[A-Z]{2,}[-\s]?\d{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lines made only of digits, spaces and punctuation, such as "- 12 -" or "12/05".
    /// </summary>
    private static readonly Regex DigitsOnlyRegex = new(@"^[\d\s\W]+$", RegexOptions.Compiled);

    /// <summary>
    /// Lines that start with ngay/ngày/date and end in a four-digit year.
    /// </summary>
    private static readonly Regex DateLikeRegex = new(
        @"^\s*(ngay|ngày|date)\b.*\d{4}\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static bool IsBoilerplate(string normalizedLine)
    {
        foreach (var phrase in BoilerplatePhrases)
        {
            if (normalizedLine.Contains(phrase, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Dòng số trang - không phải tiêu đề.</summary>
    private static bool IsPageFurniture(string originalLine, string normalizedLower)
    {
        // Only lines of 40 characters or fewer after normalising are treated as possible page
        // labels.
        if (normalizedLower.Length > 40)
        {
            return false;
        }

        if (PageNumberDetector.TryParsePageLabel(originalLine, out _, out _, out _))
        {
            return true;
        }

        return Regex.IsMatch(normalizedLower, @"^(trang|page|pg)\b", RegexOptions.CultureInvariant);
    }

    private static string? ResolveToken(string tokenName, string? arg, PageNamingContext ctx)
    {
        switch (tokenName.ToLowerInvariant())
        {
            // Token names are lower-cased first, so "{SEQ}" and "{Page}" resolve the same as
            // "{seq}".
            case "seq" or "n" or "page":
                return FormatNumber(ctx.SequenceNumber, arg);
            case "doc" or "document" or "doccode":
                return ctx.DocumentCode;
            case "doctitle" or "title":
                return ctx.DocumentTitle;
            case "type" or "doctype":
                return ctx.DocumentType;
            case "project" or "projectcode":
                return ctx.ProjectCode;
            case "batch" or "batchcode":
                return ctx.BatchCode;
            case "date":
                // The default format is "dd-MM-yyyy". Any argument is used as a custom
                // invariant-culture format, and a format .NET rejects throws FormatException.
                return ctx.Timestamp.ToString(string.IsNullOrWhiteSpace(arg) ? "dd-MM-yyyy" : arg!, CultureInfo.InvariantCulture);
            case "meta" or "metadata" or "field":
                return ResolveMetadataField(arg, ctx.MetadataFields!);
            case "ocr" or "ocrtitle":
                return PageTitleSuggestionOrNull(ctx.OcrText, arg);
            default:
                return null;
        }
    }

    private static string? PageTitleSuggestionOrNull(string? ocrText, string? arg)
    {
        // A numeric argument sets the title length, clamped to 8..120. Without one, 60 is used.
        var requested = int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 8, MaxNameLength)
            : 60;
        return SuggestTitleFromOcr(ocrText, requested).Title;
    }

    /// <summary>metadata của trang do OCR - chuỗi tự do, không khớp key sẽ cho kết quả rỗng (bỏ thẻ an toàn).</summary>
    private static string? ResolveMetadataField(string? key, IReadOnlyDictionary<string, string>? fields)
    {
        if (string.IsNullOrWhiteSpace(key) || fields is null || fields.Count == 0)
        {
            return null;
        }

        // Chấp nhận khớp theo tên nhãn (bỏ dấu, thay dấu cách bằng "_": "Ngày cấp" -> "ngay_cap").
        var normalized = VietnameseTextNormalizer.Normalize(key).Replace(" ", "_");
        foreach (var pair in fields)
        {
            if (string.IsNullOrWhiteSpace(pair.Value))
            {
                continue;
            }

            var candidateKey = VietnameseTextNormalizer.Normalize(pair.Key).Replace(" ", "_");
            // Exact or substring match. The first non-empty field in dictionary order wins.
            if (candidateKey == normalized || candidateKey.Contains(normalized, StringComparison.Ordinal))
            {
                return pair.Value;
            }
        }

        return null;
    }

    private static string FormatNumber(int number, string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        // Hỗ trợ kiểu "000" (độn 0) hoặc "D3" - cả hai đều cho ra {số chữ số kết quả}.
        var trimmed = format.Trim();
        // "D3" and "3" both mean width 3. "000" parses to 0, so its length (3) is used as the
        // width. "5" means width 5, so page 3 becomes "00003". A width above 12 falls back to the
        // plain number.
        if (trimmed.StartsWith('D') || trimmed.StartsWith('d'))
        {
            trimmed = trimmed[1..];
        }

        if (trimmed.Length > 0 && trimmed.All(char.IsAsciiDigit))
        {
            var width = int.Parse(trimmed, CultureInfo.InvariantCulture);
            if (width <= 0)
            {
                width = trimmed.Length;
            }

            if (width > 0 && width <= 12)
            {
                return number.ToString("D" + width.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
        }

        return number.ToString(CultureInfo.InvariantCulture);
    }

    private static string CleanUp(string value)
    {
        var collapsed = WhitespaceRegex.Replace(value, " ").Trim();
        // Merges runs of the same separator only: "A - - B" becomes "A - B", but "A -_ B" is left
        // as it is.
        collapsed = Regex.Replace(collapsed, @"([\-–_/])(\s*\1)+", "$1", RegexOptions.CultureInvariant); // gộp dấu gạch liên tiếp
        collapsed = Regex.Replace(collapsed, @"\s*([\-–_/])\s*$", string.Empty, RegexOptions.CultureInvariant); // bỏ dấu gạch cuối
        collapsed = Regex.Replace(collapsed, @"^\s*([\-–_/])\s*", string.Empty, RegexOptions.CultureInvariant); // bỏ dấu gạch đầu
        // The removals above can leave doubled or edge spaces, so whitespace is collapsed again.
        collapsed = WhitespaceRegex.Replace(collapsed, " ").Trim();
        return collapsed;
    }

    public static string ResolveTemplateForMode(PageNamingMode mode, string? template, string fallbackTemplate = DefaultTemplate)
    {
        // An explicit template always wins over the mode.
        if (!string.IsNullOrWhiteSpace(template))
        {
            return template!;
        }

        return mode == PageNamingMode.FromOcrText ? "{ocr}" : fallbackTemplate;
    }

    /// <summary>Gợi ý mẫu mặc định khi đổi chế độ đặt tên của tài liệu.</summary>
    public static string SuggestTemplate(string? documentCode) =>
        string.IsNullOrWhiteSpace(documentCode) ? DefaultTemplate : CodeTemplate;
}

public sealed record PageNameTokenInfo(string Token, string Description, string ExampleValue);
