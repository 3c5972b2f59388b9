using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreLin.License;

/// <summary>
/// Chuẩn hóa số serial scanner (Barcode/OCR): bỏ dấu cách/gạch ngang, viết hoa.
/// Hỗ trợ License Serial chứa nhiều serial máy scan (phân cách dấu phẩy/chấm phẩy/xuống dòng).
/// </summary>
public static class ScannerSerialNormalizer
{
    private static readonly char[] ListSeparators = { ',', ';', '\r', '\n', '\t', '|' };

    /// <summary>
    /// Tách danh sách serial từ chuỗi (dạng <c>SERIAL1,SERIAL2</c>) và chuẩn hóa từng entry.
    /// Entry dạng <c>SERIAL1 SERIAL2</c> được coi là một serial duy nhất sau chuẩn hóa.
    /// </summary>
    public static IReadOnlyList<string> SplitNormalized(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<string>();

        var parts = raw.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
        var results = new List<string>();
        // Only the first occurrence is kept, so the results follow input order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;

            if (trimmed.Contains(' '))
            {
                var spaceTokens = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(NormalizeSingleToken)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();

                // An entry with spaces is split only when every piece, after normalization, is at
                // least five characters long and holds a digit. "AB12345 CD67890" gives two
                // serials, while "SN 12345" stays as one, "SN12345".
                if (spaceTokens.Count > 1 && spaceTokens.All(p => p!.Length >= 5 && p.Any(char.IsDigit)))
                {
                    foreach (var token in spaceTokens)
                    {
                        if (seen.Add(token!))
                            results.Add(token!);
                    }
                    continue;
                }
            }

            var single = NormalizeSingleToken(trimmed);
            if (!string.IsNullOrEmpty(single) && seen.Add(single!))
                results.Add(single!);
        }

        return results;
    }

    private static string? NormalizeSingleToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        // Only letters and digits survive after upper-casing, so "ab-12 34" becomes "AB1234".
        var sb = token.Trim().ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray();

        var normalized = new string(sb);
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    /// <summary>
    /// Chuẩn hóa để lưu trong License Serial. Nhiều serial được nối bằng dấu phẩy
    /// (đúng định dạng UI Basic: <c>SERIAL1,SERIAL2</c>), không nối fallback scan bằng space.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        var parts = SplitNormalized(raw);
        if (parts.Count == 0)
            return null;

        if (parts.Count == 1)
            return parts[0];

        return string.Join(",", parts);
    }

    public static bool IsMatch(string? serialA, string? serialB)
    {
        var listA = SplitNormalized(serialA);
        var listB = SplitNormalized(serialB);
        if (listA.Count == 0 || listB.Count == 0)
            return false;

        // True when the two lists share at least one serial. An empty or null side never matches.
        return listA.Any(a => listB.Contains(a, StringComparer.OrdinalIgnoreCase));
    }
}
