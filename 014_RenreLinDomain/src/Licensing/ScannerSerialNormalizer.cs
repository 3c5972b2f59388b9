using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreLin.Domain.Licensing;

/// <summary>
/// Normalises scanner serial lists for storage and matching. Tokens are upper-cased, stripped to
/// letters and digits, and de-duplicated case-insensitively in first-seen order.
/// </summary>
public static class ScannerSerialNormalizer
{
    private static readonly char[] ListSeparators = new[] { ',', ';', '\r', '\n', '\t', '|' };

    /// <summary>
    /// Tách chuỗi đa mã thiết bị cách nhau bởi dấu phẩy, chấm phẩy, xuống dòng,
    /// và loại bỏ khoảng trắng cùng ký tự đặc biệt.
    /// </summary>
    public static IReadOnlyList<string> SplitNormalized(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        var tokens = raw.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var tokenRaw in tokens)
        {
            var token = tokenRaw.Trim();
            if (string.IsNullOrEmpty(token))
            {
                continue;
            }

            // A spaced token splits into several serials only when there are at least two blocks,
            // each with 5+ characters and a digit. "AB123 CD456" gives two serials, while "SN
            // 12345" gives one, SN12345.
            if (token.Contains(' '))
            {
                var spaceBlocks = token.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(NormalizeSingleToken)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Cast<string>()
                    .ToList();

                if (spaceBlocks.Count > 1 && spaceBlocks.All(p => p.Length >= 5 && p.Any(char.IsDigit)))
                {
                    foreach (var p in spaceBlocks)
                    {
                        if (seen.Add(p))
                        {
                            result.Add(p);
                        }
                    }
                    continue;
                }
            }

            // A token made only of punctuation normalises to nothing and is dropped.
            var normalized = NormalizeSingleToken(token);
            if (!string.IsNullOrEmpty(normalized) && seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    private static string? NormalizeSingleToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var normalized = new string(token.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    /// <summary>
    /// Chuẩn hóa chuỗi ghép lại thành dạng phân tách bằng dấu phẩy để lưu CSDL/Fingerprint.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        var list = SplitNormalized(raw);
        if (list.Count == 0)
        {
            // Returns null, not an empty string, when no usable serial remains.
            return null;
        }

        return string.Join(",", list);
    }

    /// <summary>
    /// So khớp mã máy scanner linh hoạt (chấp nhận giao thoa nếu ít nhất 1 mã token trùng khớp).
    /// </summary>
    public static bool IsMatch(string? serialA, string? serialB)
    {
        var listA = SplitNormalized(serialA);
        var listB = SplitNormalized(serialB);

        if (listA.Count == 0 || listB.Count == 0)
        {
            return false;
        }

        // One shared serial is enough, and an empty side never matches.
        return listA.Any(a => listB.Contains(a, StringComparer.OrdinalIgnoreCase));
    }
}
