using System.IO;

namespace RenreLin.Application.Services;

/// <summary>
/// Quy tắc file: lọc glob, sort tự nhiên, nhận diện tệp tạm của scanner.
/// Tất cả phương thức tĩnh, không trạng thái.
/// </summary>
public static class ScanFolderFileRules
{
    /// <summary>
    /// Mặc định filter khi chưa khai báo: mọi tài liệu/ảnh phổ biến được xử lý.
    /// Phân tách <c>;</c> hoặc <c>,</c>; khớp theo đuôi tệp (case-insensitive).
    /// </summary>
    public const string DefaultFilter = "*.pdf;*.tif;*.tiff;*.jpg;*.jpeg;*.png;*.bmp;*.webp";

    /// <summary>
    /// Expects a bare file name, not a path. A leading '~' or '.' hides editor locks and dot files,
    /// which include the ingest log .renrelin-ingested.txt. Partial downloads and scanner temp
    /// files are skipped until they are renamed.
    /// </summary>
    public static bool IsIgnored(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return true;
        if (fileName.StartsWith('~') || fileName.StartsWith('.')) return true;
        var lower = fileName.ToLowerInvariant();
        return lower.EndsWith(".tmp")
            || lower.EndsWith(".part")
            || lower.EndsWith(".crdownload")
            || lower.EndsWith(".renrelin-ingested.txt");
    }

    /// <summary>
    /// So khớp glob đơn giản: <c>*.pdf;*.tif</c> → đuôi phải khớp 1 trong các pattern.
    /// Không hỗ trợ <c>**</c> recursive glob.
    /// </summary>
    public static bool MatchesFilter(string fileName, string filter)
    {
        if (IsIgnored(fileName)) return false;

        // A null, empty or whitespace filter falls back to DefaultFilter.
        var patterns = string.IsNullOrWhiteSpace(filter) ? DefaultFilter : filter;
        var extension = Path.GetExtension(fileName);
        // "*.pdf, *.TIF" splits into "*.pdf" and "*.TIF". After the leading stars are stripped,
        // each pattern must equal the whole extension, compared case-insensitively.
        var parts = patterns.Split([';', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        foreach (var pattern in parts)
        {
            // Exact "*.*" accepts every non-ignored file, including files without an extension.
            if (string.Equals(pattern, "*.*", StringComparison.Ordinal)) return true;
            if (string.Equals(extension, pattern.TrimStart('*'), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // A filter made only of separators leaves no patterns, so nothing matches.
        return false;
    }

    /// <summary>
    /// Sắp xếp tự nhiên: phần số trong tên được pad để phục vụ so sánh chuỗi
    /// (vd <c>scan_2.tif</c> &lt; <c>scan_010.tif</c>).
    /// </summary>
    public static IEnumerable<string> NaturalSort(IEnumerable<string> files)
    {
        // Digit runs are left-padded to 10 digits, so "scan_2" becomes "scan_0000000002" and sorts
        // before "scan_0000000010". The secondary sort on the full path breaks ties such as "2"
        // versus "02", or the same name in different folders.
        return files.OrderBy(
                f => System.Text.RegularExpressions.Regex.Replace(
                    Path.GetFileName(f),
                    @"\d+",
                    m => m.Value.PadLeft(10, '0')),
                StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tính khóa gom job theo <paramref name="grouping"/>:
    /// <list type="bullet">
    ///   <item><see cref="ScanFolderGrouping.PerFile"/> → chính đường dẫn file</item>
    ///   <item><see cref="ScanFolderGrouping.PerSession"/> → thư mục gốc (sourceFolder)</item>
    ///   <item>Còn lại → thư mục cha nếu file nằm trong thư mục con; nếu file nằm ngay trong
    ///         thư mục gốc thì thư mục gốc + tiền tố tên lô (xem <see cref="ExtractJobPrefix"/>)</item>
    /// </list>
    /// </summary>
    public static string ComputeJobKey(string filePath, string sourceFolder, ScanFolderGrouping grouping)
    {
        // PerFile and PerSession return the input as given. The other branch normalises to full
        // paths and ignores case and a trailing separator. For example, C:\scan\KT_001.tif under
        // C:\scan gives "C:\scan|KT", while a file in C:\scan\a gives C:\scan\a.
        return grouping switch
        {
            ScanFolderGrouping.PerFile   => filePath,
            ScanFolderGrouping.PerSession => sourceFolder,
            _ =>
                // Auto (PerFolder/PerJob): dùng thư mục cha + tiền tố từ tên file.
                Path.GetDirectoryName(filePath) is { } dir
                    && !string.IsNullOrEmpty(dir)
                    && !string.IsNullOrEmpty(sourceFolder)
                    && !string.Equals(
                            Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
                            Path.GetFullPath(sourceFolder).TrimEnd(Path.DirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFullPath(dir)
                    : Path.GetFullPath(sourceFolder) + "|" + ExtractJobPrefix(Path.GetFileNameWithoutExtension(filePath))
        };
    }

    /// <summary>
    /// Lấy tiền tố tên lô từ <paramref name="fileNameWithoutExtension"/> bằng cách cắt phần số cuối
    /// (1..8 chữ số, đứng sau dấu phân tách và có thể kèm từ như <c>page</c>, <c>trang</c>, <c>scan</c>).
    /// Dùng cho pattern scanner xuất file dạng <c>TenLo_00001.tif</c>, <c>TenLo_00002.tif</c>...
    /// Mỗi lô (tiền tố chung) là <b>một</b> job.
    /// <list type="bullet">
    ///   <item><c>scan_123_42</c> → <c>scan_123</c></item>
    ///   <item><c>KT_20260601_137</c> → <c>KT_20260601</c></item>
    ///   <item><c>CaseCODE_0001</c> → <c>CaseCODE</c></item>
    ///   <item><c>Scan001</c> → <c>Scan001</c> (không có dấu phân tách)</item>
    ///   <item><c>123</c> → chuỗi rỗng (toàn số, không có lô)</item>
    /// </list>
    /// Tên toàn số, hoặc tiền tố còn lại rỗng/toàn số → trả chuỗi rỗng.
    /// Tên không khớp mẫu → trả nguyên tên (đã trim).
    /// </summary>
    public static string ExtractJobPrefix(string fileNameWithoutExtension)
    {
        if (string.IsNullOrWhiteSpace(fileNameWithoutExtension)) return string.Empty;
        var trimmed = fileNameWithoutExtension.Trim();
        // An all-digit name yields an empty prefix, so such files in the root folder share the
        // single key "root|".
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\d{1,8}$"))
            return string.Empty;
        // The lazy prefix takes the shortest head before separator, optional word and 1–8 trailing
        // digits. For example, "Hop dong (trang 3)" gives "Hop dong". Nine or more trailing digits
        // do not match.
        var match = System.Text.RegularExpressions.Regex.Match(
            trimmed,
            @"^(?<prefix>.+?)[\s_\-.()]+(?:page|trang|tr|p|scan|img|image|sheet)?[\s_\-.()]*\d{1,8}[\s)]*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (match.Success)
        {
            var prefix = match.Groups["prefix"].Value.Trim().TrimEnd('_', '-', '.', ' ', '(');
            // "123_45" leaves the prefix "123", which is all digits, so the result is empty.
            if (prefix.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(prefix, @"^\d{1,8}$"))
                return string.Empty;
            return prefix;
        }
        return trimmed;
    }
}
