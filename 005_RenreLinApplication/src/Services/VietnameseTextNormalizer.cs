using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RenreLin.Application.Services;

/// <summary>
/// Chuẩn hoá văn bản tiếng Việt trước khi text pattern / parse. Bỏ dấu tiếng Việt
/// đúng cách: chữ Đ/đ không phải chữ tổ hợp NFD mà là ký tự liền mạch → phải map thẳng
/// thành D/d, nếu không chữ Đ/đ sẽ giữ nguyên và không khớp với mẫu đã bỏ dấu.
/// </summary>
public static class VietnameseTextNormalizer
{
    /// <summary>Bỏ dấu tiếng Việt: Đ/đ→D/d, còn lại tách tổ hợp (NFD) rồi lọc dấu kết hợp.</summary>
    public static string RemoveDiacritics(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;

        var normalized = input.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            // U+0110/0111 (Đ/đ) không phải tổ hợp dấu NFD → phải thay thẳng, không lọc NonSpacingMark.
            if (c == '\u0110' || c == '\u0111') { sb.Append(c == '\u0111' ? 'd' : 'D'); continue; }
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // Recompose whatever NFD split apart that was not a nonspacing mark, such as Hangul
        // syllables, so only the marks are lost.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    public static string Normalize(string? input, bool upperCase = true)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        var withoutMarks = RemoveDiacritics(input);
        // \s+ also matches tabs and newlines, so "Hà \t\nNội" becomes "Ha Noi". Trim then drops
        // leading and trailing spaces.
        var collapsedWhitespace = Regex.Replace(withoutMarks, @"\s+", " ").Trim();
        // Invariant casing keeps the result the same under any current culture.
        return upperCase ? collapsedWhitespace.ToUpperInvariant() : collapsedWhitespace;
    }

    /// <summary>
    /// This is always upper-cased, with every space removed: "Hà  Nội" gives "HANOI".
    /// </summary>
    public static string NormalizeCompact(string? input)
        => Normalize(input).Replace(" ", string.Empty);

    /// <summary>Chuẩn hoá mẫu người dùng nhập: chỉ bỏ dấu, không đổi khoảng trắng hay chữ hoa/thường.</summary>
    public static string NormalizePattern(string? pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return string.Empty;
        return RemoveDiacritics(pattern);
    }

    /// <summary>Chuẩn hoá văn bản OCR để so khớp mẫu: bỏ dấu, gộp khoảng trắng, tuỳ chọn viết hoa (giống <see cref="Normalize"/>).</summary>
    public static string NormalizeForPatternMatch(string? text, bool upperCase = true)
        => Normalize(text, upperCase);
}
