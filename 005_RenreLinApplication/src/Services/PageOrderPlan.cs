using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreLin.Application.Services;

/// Kết quả đánh thứ tự trang. Một plan luôn ở một trạng thái duy nhất: áp dụng
/// được, đã đúng thứ tự, hoặc bị chặn. Nhờ vậy UI hiển thị đúng lý do thay vì
/// một chuỗi mã khó đọc.
public sealed class PageOrderPlan
{
    /// Áp dụng được. Thứ tự đề xuất khác thứ tự hiện tại.
    public bool CanApply { get; init; }

    /// Đã đúng thứ tự: thứ tự đề xuất trùng với thứ tự hiện tại, không cần di
    /// chuyển trang nào. Đây là trạng thái tốt, không phải lỗi.
    public bool IsAlreadyOrdered { get; init; }

    /// Lý do không áp dụng được. Null khi <see cref="CanApply"/> hoặc đã đúng
    /// thứ tự.
    public PageOrderBlock? Block { get; init; }

    /// Thứ tự đề xuất: ProposedOrder[i] là vị trí cũ của trang đặt ở vị trí i. Khi
    /// không áp dụng được, đây là thứ tự hiện tại.
    public IReadOnlyList<int> ProposedOrder { get; init; } = [];

    /// Các thao tác di chuyển cần thực hiện để đạt thứ tự đề xuất.
    public IReadOnlyList<PageOrderMove> Moves { get; init; } = [];

    public int TotalPages { get; init; }

    /// Số trang xác định được số.
    public int DetectedCount { get; init; }

    /// Số trang không có số: tiền giấy, kết sách, trang tách riêng.
    public int UndetectedCount { get; init; }

    /// <summary>
    /// Never null; a null passed to NotApplicable becomes an empty list.
    /// </summary>
    public IReadOnlyList<PageOrderIssue> Issues { get; init; } = [];

    /// Tóm tắt một dòng để hiện cạnh nút lệnh, ví dụ "detected 193/194".
    public string Summary { get; init; } = string.Empty;

    /// <summary>
    /// Derived from Moves, so it cannot disagree with the list of moves.
    /// </summary>
    public int MovedCount => Moves.Count;

    /// Mã lý do chặn dạng chuỗi. Dùng <see cref="Block"/> để có mã dạng enum.
    public string? BlockedReason => Block?.Code.ToString();

    /// <summary>
    /// Builds a blocked plan that keeps the current order: ProposedOrder is the identity, so 4
    /// pages give [0, 1, 2, 3], and Moves stays empty. UndetectedCount is clamped at zero if
    /// detectedCount exceeds totalPages. A negative totalPages throws from Enumerable.Range.
    /// </summary>
    public static PageOrderPlan NotApplicable(
        PageOrderBlock block,
        int totalPages,
        int detectedCount,
        IReadOnlyList<PageOrderIssue>? issues = null) => new()
        {
            CanApply = false,
            Block = block,
            TotalPages = totalPages,
            DetectedCount = detectedCount,
            UndetectedCount = Math.Max(0, totalPages - detectedCount),
            ProposedOrder = Enumerable.Range(0, totalPages).ToList(),
            Issues = issues ?? [],
            Summary = $"detected {detectedCount}/{totalPages}",
        };
}
