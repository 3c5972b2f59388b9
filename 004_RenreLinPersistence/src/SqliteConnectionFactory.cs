using Microsoft.Data.Sqlite;

namespace RenreLin.Persistence;

/// <summary>
/// Nguồn sự thật duy nhất cho chuỗi kết nối SQLite.
/// Thiết lập Pooling và BusyTimeout để chống "database is locked" khi desktop nhiều
/// tiến trình mở đồng thời (người dùng mở 2 màn hình) — vốn thất bại ngay nếu BusyTimeout
/// bằng 0 (từ chối tức thì).
/// </summary>
public static class SqliteConnectionFactory
{
    /// <summary>Thời gian chờ tối đa (giây) nếu bị lock bởi tiến trình khác.</summary>
    public const int DefaultTimeoutSeconds = 15;

    /// <summary>Tạo chuỗi kết nối chuẩn cho 1 file database.</summary>
    public static string Create(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // ReadWriteCreate creates the file when it is missing instead of failing on open.
        // DefaultTimeout is in seconds (15), while the interceptor's busy_timeout is in
        // milliseconds (15000), so keep the two in step.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            DefaultTimeout = DefaultTimeoutSeconds
        };
        return builder.ToString();
    }

    /// <summary>
    /// Chuẩn hóa một connection string sẵn có (ví dụ đến từ appsettings) trên nền của
    /// chính builder: giữ lại toàn bộ tham số người dùng đã cấu hình (Cache=, Foreign
    /// Keys=...) rồi BUỘC bật Pooling và giới hạn BusyTimeout ở mức 15s.
    /// </summary>
    public static string Normalize(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // All other keys in the input survive. Any Pooling or Default Timeout value it carries is
        // overwritten.
        var builder = new SqliteConnectionStringBuilder(connectionString)
        {
            Pooling = true,
            DefaultTimeout = DefaultTimeoutSeconds
        };
        return builder.ToString();
    }
}
