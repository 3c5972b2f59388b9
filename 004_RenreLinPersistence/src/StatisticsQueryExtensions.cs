using RenreLin.Domain.Entities;

namespace RenreLin.Persistence;

/// <summary>
/// Extension LINQ tái sử dụng cho luồng thống kê — một chỗ định nghĩa chung
/// các điều kiện "còn hoạt động" thay vì lặp Where() tại mỗi service.
/// Hồ sơ còn hoạt động: chưa xóa mềm và chưa bị lưu trữ do tách lại (<c>IsArchivedByResplit</c>).
/// </summary>
public static class StatisticsQueryExtensions
{
    /// <summary>Hồ sơ còn hoạt động: chưa xóa mềm và không bị lưu trữ do tách lại.</summary>
    public static IQueryable<Document> ActiveDigitalDocuments(this IQueryable<Document> query)
        => query.Where(d => !d.IsDeleted && !d.IsArchivedByResplit);

    /// <summary>Trang chưa xóa mềm thuộc hồ sơ còn hoạt động.</summary>
    public static IQueryable<Page> ActiveDigitalPages(this IQueryable<Page> query)
        => query.Where(p => !p.IsDeleted && !p.Document.IsDeleted && !p.Document.IsArchivedByResplit);
}
