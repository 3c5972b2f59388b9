using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace RenreLin.Persistence;

/// <summary>
/// Cấu hình SQLite (PRAGMA) ở MỌI connection được mở — áp dụng cho cả kết nối pool,
/// để mọi tiến trình mở cùng một file luôn chịu lock/crash tốt như nhau:
/// • journal_mode=WAL: đọc không chặn ghi, ghi không chặn đọc (chống "database is locked").
/// • synchronous=NORMAL: an toàn trước crash ở mức ứng dụng, nhanh hơn FULL nhiều.
/// • busy_timeout dài: chờ thay vì lỗi ngay khi bị lock.
/// • wal_autocheckpoint + mmap_size + cache_size: ổn định khi ghi liên tục cả ngày.
/// </summary>
public sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// 15000 ms matches SqliteConnectionFactory.DefaultTimeoutSeconds (15).
    /// </summary>
    private const int BusyTimeoutMs = 15000;
    /// <summary>
    /// A negative cache_size is read as KiB, so -65536 means 64 MiB.
    /// </summary>
    private const int CacheSizeKb = 65536;
    /// <summary>
    /// 67108864 bytes is 64 MiB.
    /// </summary>
    private const int MmapSizeBytes = 67108864;
    private const int WalAutoCheckpointPages = 1000;

    // Các database đã được chuyển sang WAL trong process này.
    private static readonly ConcurrentDictionary<string, byte> LoggedDatabases = new(StringComparer.OrdinalIgnoreCase);

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        ApplyPragmas(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        ApplyPragmas(connection);
        return base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    /// <summary>
    /// Áp dụng PRAGMA cho một kết nối SQLite đang mở. Best-effort: không bao giờ ném
    /// exception chặn luồng (nếu DB là read-only, chuyển WAL thất bại — vẫn dùng được).
    /// </summary>
    public static void ApplyPragmas(DbConnection connection)
    {
        // Non-SQLite or unopened connections are left untouched.
        if (connection is not SqliteConnection sqlite || sqlite.State != System.Data.ConnectionState.Open)
        {
            return;
        }

        // In-memory databases cannot use WAL. They are treated as WAL-active so they get
        // synchronous=NORMAL without trying the switch.
        var memory = IsMemoryDatabase(sqlite);

        // busy_timeout: phải đặt TRƯỚC khi truy vấn bất kỳ thứ gì khác.
        TryExecute(sqlite, $"PRAGMA busy_timeout = {BusyTimeoutMs};");
        TryExecute(sqlite, "PRAGMA temp_store = MEMORY;");
        TryExecute(sqlite, $"PRAGMA cache_size = -{CacheSizeKb};");
        TryExecute(sqlite, $"PRAGMA mmap_size = {MmapSizeBytes};");
        TryExecute(sqlite, "PRAGMA foreign_keys = ON;");   // bật FK ở MỌI kết nối pool
        TryExecute(sqlite, $"PRAGMA wal_autocheckpoint = {WalAutoCheckpointPages};");

        var walActive = memory || EnsureWalMode(sqlite);
        // FULL is used when the rollback journal stays in use, for example when a read-only file
        // refuses the switch to WAL.
        TryExecute(sqlite, walActive ? "PRAGMA synchronous = NORMAL;" : "PRAGMA synchronous = FULL;");
    }

    private static bool IsMemoryDatabase(SqliteConnection connection)
    {
        var builder = new SqliteConnectionStringBuilder(connection.ConnectionString);
        var dataSource = builder.DataSource;
        return string.Equals(dataSource, ":memory:", StringComparison.OrdinalIgnoreCase)
               || dataSource.StartsWith("file::memory:", StringComparison.OrdinalIgnoreCase)
               || builder.Mode == SqliteOpenMode.Memory;
    }

    /// <summary>
    /// WAL lưu trạng thái trong file DB: file đã là wal (từ lần trước) là fast-path,
    /// bỏ qua việc ghi PRAGMA journal_mode.
    /// </summary>
    private static bool EnsureWalMode(SqliteConnection connection)
    {
        try
        {
            using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA journal_mode;";
            if (string.Equals(check.ExecuteScalar() as string, "wal", StringComparison.OrdinalIgnoreCase))
            {
                return true;   // fast-path: đã ở WAL
            }

            using var set = connection.CreateCommand();
            set.CommandText = "PRAGMA journal_mode = WAL;";
            // The statement returns the mode actually in effect, so any value other than "wal"
            // means the switch was refused.
            var result = set.ExecuteScalar() as string;
            LoggedDatabases.TryAdd(connection.DataSource, 0);
            return string.Equals(result, "wal", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Any failure is reported as not-WAL, which leads to synchronous=FULL.
            return false;
        }
    }

    private static void TryExecute(SqliteConnection connection, string sql)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        catch (Exception)
        {
            // best-effort: một PRAGMA lỗi không được chặn luồng tra cứu / ghi.
        }
    }
}
