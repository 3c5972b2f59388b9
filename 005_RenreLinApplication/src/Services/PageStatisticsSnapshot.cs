using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Bắt buộc: Phân biệt RawPage (chứng từ gốc), Page (đã cắt tách) và Document (số lượng).
/// Triển khai phép đếm tổng hợp huyết mạch của dự án.
/// </summary>
public sealed class PageStatisticsSnapshot
{
    /// <summary>
    /// Tổng số trang trạng thái <see cref="Page"/> đã được tách rời.
    /// </summary>
    public long TotalPages { get; init; }

    /// <summary>
    /// Tổng hợp các giai đoạn Soát xét QC.
    /// </summary>
    public IReadOnlyDictionary<QcStatus, long> QcCounts { get; init; } =
        Enum.GetValues<QcStatus>().Distinct().ToDictionary(static s => s, static _ => 0L);

    /// <summary>
    /// Tổng hợp các giai đoạn OCR.
    /// </summary>
    public IReadOnlyDictionary<OcrStatus, long> OcrCounts { get; init; } =
        Enum.GetValues<OcrStatus>().Distinct().ToDictionary(static s => s, static _ => 0L);

    /// <summary>
    /// Lưu lượng không gian đĩa vật lý đã chiếm dụng (Image).
    /// </summary>
    public long TotalBytes { get; init; }

    /// <summary>
    /// Tra cứu nhanh số lượng từng trạng thái QC.
    /// </summary>
    public long Qc(QcStatus status) => QcCounts.TryGetValue(status, out var c) ? c : 0;

    /// <summary>
    /// Tra cứu nhanh số lượng từng trạng thái OCR.
    /// </summary>
    public long Ocr(OcrStatus status) => OcrCounts.TryGetValue(status, out var c) ? c : 0;
}
