using System;

namespace RenreLin.Domain.Enums;

/// <summary>
/// Công cụ tính toán kích thước khổ giấy quy đổi từ mm sang pixel dựa trên mật độ DPI.
/// </summary>
public static class PaperDimensions
{
    /// <summary>
    /// Lấy kích thước chuẩn theo mm (Rộng x Cao) của từng loại khổ giấy (khổ dọc).
    /// </summary>
    public static (double WidthMm, double HeightMm) GetSizeMm(PaperSize size) => size switch
    {
        PaperSize.A3 => (297, 420),
        PaperSize.A5 => (148, 210),
        PaperSize.A4 => (210, 297),
        PaperSize.Letter => (215.9, 279.4),
        PaperSize.Legal => (215.9, 355.6),
        PaperSize.B4 => (250, 353),
        PaperSize.B5 => (176, 250),
        _ => (210, 297)
    };

    /// <summary>
    /// A null, unknown or non-matching name falls back to A4 rather than throwing.
    /// </summary>
    public static (double WidthMm, double HeightMm) GetSizeMm(string sizeName)
    {
        if (Enum.TryParse<PaperSize>(sizeName, ignoreCase: true, out var size))
        {
            return GetSizeMm(size);
        }
        return GetSizeMm(PaperSize.A4);
    }

    /// <summary>
    /// Tính kích thước pixel tương ứng với DPI và chiều xoay.
    /// </summary>
    public static (int WidthPx, int HeightPx) GetSizePx(PaperSize size, int dpi, bool isLandscape = false)
    {
        // A zero or negative DPI is replaced with 300 so sizes stay positive.
        if (dpi <= 0) dpi = 300;

        var (wMm, hMm) = GetSizeMm(size);

        // Converts mm to inches (25.4 mm each), then multiplies by DPI. A4 at 300 DPI: 210 / 25.4
        // * 300 = 2480.3, rounded to 2480 px wide.
        int wPx = (int)Math.Round(wMm / 25.4 * dpi);
        int hPx = (int)Math.Round(hMm / 25.4 * dpi);

        // Min/Max sets orientation from the flag alone, whatever order the mm table uses.
        if (!isLandscape)
        {
            return (Math.Min(wPx, hPx), Math.Max(wPx, hPx)); // Dọc (Portrait)
        }

        return (Math.Max(wPx, hPx), Math.Min(wPx, hPx)); // Ngang (Landscape)
    }

    public static (int WidthPx, int HeightPx) GetSizePx(string sizeName, int dpi, bool isLandscape = false)
    {
        if (Enum.TryParse<PaperSize>(sizeName, ignoreCase: true, out var size))
        {
            return GetSizePx(size, dpi, isLandscape);
        }
        return GetSizePx(PaperSize.A4, dpi, isLandscape);
    }
}
