using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace RenreLin.Persistence;

/// <summary>
/// Bộ nâng cấp LƯỢC ĐỒ SQLite với 3 nhiệm vụ chính:
///   1. Thêm cột mới vào các bảng cũ (<see cref="EnsureColumnExistsAsync"/>).
///   2. Chuyển các UNIQUE index thành PARTIAL unique index
///      (<c>… WHERE "IsDeleted" = 0</c>). Lý do: bản ghi đã xóa mềm không được CHẶN việc tạo
///      bản ghi mới cùng giá trị. Với partial unique index, chỉ bản ghi <b>còn hoạt động</b> mới
///      tham gia ràng buộc → mã đã xóa có thể được dùng lại, nhưng hai bản ghi cùng giá trị
///      không thể cùng còn hoạt động.
///   3. Đảm bảo các chỉ mục hiệu năng cho thống kê dashboard
///      (xem <see cref="EnsurePerformanceIndexesAsync"/>). Các chỉ mục này KHÔNG unique.
///
/// SQLite KHÔNG hỗ trợ sửa định nghĩa index — cách đúng là gỡ index cũ rồi tạo lại.
/// <see cref="EnsurePartialUniqueIndexAsync"/> kiểm tra <c>sqlite_master.sql</c> của index;
/// nếu chưa có phần WHERE thì tạo index tạm có WHERE, gỡ index cũ, tạo lại index với tên chuẩn
/// rồi gỡ index tạm.
///
/// <see cref="EnsureColumnExistsAsync"/> KHÔNG ném lỗi khi cột đã tồn tại — chỉ kiểm tra và bỏ qua.
/// </summary>
public static class SqliteSchemaMigrator
{
    /// <summary>
    /// Tên cột đánh dấu xóa mềm.
    /// </summary>
    public const string SoftDeleteColumn = "IsDeleted";

    /// <summary>
    /// Điều kiện <c>WHERE</c> dùng để render <c>CREATE UNIQUE INDEX … WHERE "IsDeleted" = 0</c>.
    /// </summary>
    public const string ActiveRowFilter = "\"IsDeleted\" = 0";

    /// <summary>
    /// Danh sách các unique index sẽ chuyển sang partial (chỉ dòng còn hoạt động). Mỗi phần tử là
    /// <c>(table, indexName, columns)</c>.
    /// </summary>
    public static IReadOnlyList<(string Table, string IndexName, string[] Columns)> PartialUniqueIndexes { get; } =
    [
        ("Projects", "IX_Projects_Code", ["Code"]),
        ("Batches", "IX_Batches_Code", ["Code"]),
        ("DocumentMetadataValues", "IX_DocumentMetadataValues_DocumentId_FieldDefinitionId", ["DocumentId", "FieldDefinitionId"]),
        ("RawPages", "IX_RawPages_ScanSessionId_ScanSequence", ["ScanSessionId", "ScanSequence"]),
        ("PageBoundaries", "IX_PageBoundaries_ScanSessionId_BoundaryIndex", ["ScanSessionId", "BoundaryIndex"]),
        ("Workstations", "IX_Workstations_MachineId", ["MachineId"]),
        ("DocumentLocks", "IX_DocumentLocks_DocumentId", ["DocumentId"]),
        // Ánh xạ chữ ký: chỉ cặp tên đăng nhập/nhà cung cấp còn hoạt động phải là duy nhất.
        ("SignatureUserMappings", "IX_SignatureUserMappings_UserName_ProviderName", ["UserName", "ProviderName"]),
    ];

    /// <summary>
    /// Đảm bảo UNIQUE index <paramref name="indexName"/> trên <paramref name="table"/> tồn tại ở
    /// dạng PARTIAL (<see cref="ActiveRowFilter"/>). Nếu DB đã có index cũ KHÔNG có phần <c>WHERE</c>:
    /// tạo index tạm có WHERE, gỡ bản cũ, tạo lại với tên chuẩn rồi gỡ index tạm. Nếu index chưa
    /// tồn tại hoặc đã là partial thì không làm gì. Lỗi chuyển đổi không được ném ra (index cũ được
    /// khôi phục nếu cần); trả <c>true</c> nếu có chuyển đổi thực sự.
    /// </summary>
    public static async Task<bool> EnsurePartialUniqueIndexAsync(
        DbConnection connection,
        string table,
        string indexName,
        IReadOnlyList<string> columns,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(indexName);
        ArgumentNullException.ThrowIfNull(columns);
        // An empty column list cannot form an index, so nothing is changed.
        if (columns.Count == 0) return false;

        // The existing index is looked up by name only. The table and columns passed in are not
        // compared with its current definition.
        string? existingSql = await GetIndexSqlAsync(connection, indexName, ct).ConfigureAwait(false);
        // Chưa có index — không có gì để chuyển.
        if (existingSql is null) return false;

        // Đã partial — nhanh thoát.
        if (existingSql.Contains(" WHERE ", StringComparison.OrdinalIgnoreCase)) return false;

        // Each column is quoted on its own. Example: ["DocumentId", "FieldDefinitionId"] becomes
        // "DocumentId", "FieldDefinitionId" with each name in double quotes.
        string columnList = string.Join(", ", columns.Select(c => QuoteIdentifier(c)));

        // 1) CREATE UNIQUE INDEX tạm có WHERE. 2) DROP cũ. 3) CREATE lại với tên chuẩn. 4) DROP index tạm.
        string tempIndexName = indexName + "__partial_tmp";
        // The partial copy is created first so active rows stay under a unique constraint at every
        // step. If active rows already hold duplicate values, this first CREATE fails and the
        // original index is left as it was.
        try
        {
            await ExecuteAsync(
                connection,
                $"CREATE UNIQUE INDEX IF NOT EXISTS {QuoteIdentifier(tempIndexName)} ON {QuoteIdentifier(table)} ({columnList}) WHERE {ActiveRowFilter};",
                ct).ConfigureAwait(false);

            // The old index must be dropped before the canonical name is re-created, because IF
            // NOT EXISTS would otherwise keep the old non-partial definition.
            await ExecuteAsync(connection, $"DROP INDEX IF EXISTS {QuoteIdentifier(indexName)};", ct).ConfigureAwait(false);

            await ExecuteAsync(
                connection,
                $"CREATE UNIQUE INDEX IF NOT EXISTS {QuoteIdentifier(indexName)} ON {QuoteIdentifier(table)} ({columnList}) WHERE {ActiveRowFilter};",
                ct).ConfigureAwait(false);

            // The temporary index is dropped only after the canonical partial index exists.
            await ExecuteAsync(connection, $"DROP INDEX IF EXISTS {QuoteIdentifier(tempIndexName)};", ct).ConfigureAwait(false);
            log?.Invoke($"[SchemaMigrator] Đã chuyển {indexName} ({table}) sang index có điều kiện WHERE {ActiveRowFilter}.");
            return true;
        }
        catch (Exception ex)
        {
            // Giữ nguyên index cũ; chương trình ưu tiên khởi động được.
            log?.Invoke($"[SchemaMigrator] Không chuyển được {indexName} ({table}): {ex.Message}. Giữ nguyên index cũ.");
            // Restoring happens only when the canonical name is gone, which means the failure came
            // after the DROP. Re-running the SQL saved from sqlite_master brings back the original
            // index.
            try
            {
                if (await GetIndexSqlAsync(connection, indexName, ct).ConfigureAwait(false) is null)
                    await ExecuteAsync(connection, existingSql + ";", ct).ConfigureAwait(false);
            }
            catch (Exception restoreEx)
            {
                // A failed restore is only logged, and the caller still receives false.
                log?.Invoke($"[SchemaMigrator] Không khôi phục được {indexName}: {restoreEx.Message}");
            }

            return false;
        }
    }

    /// <summary>
    /// Chuyển tất cả unique index trong <see cref="PartialUniqueIndexes"/> thành partial. Trả
    /// số index đã chuyển (0 khi mọi index vốn đã là partial hoặc chưa tồn tại).
    /// </summary>
    public static async Task<int> EnsureAllPartialUniqueIndexesAsync(
        DbConnection connection,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        int converted = 0;
        // Each index is converted independently. A failure returns false for that entry, and the
        // loop carries on with the rest.
        foreach ((string table, string indexName, string[] columns) in PartialUniqueIndexes)
        {
            if (await EnsurePartialUniqueIndexAsync(connection, table, indexName, columns, log, ct).ConfigureAwait(false))
                converted++;
        }

        return converted;
    }

    /// <summary>
    /// This yields null both when no index has that name and when the sql column is NULL, as it is
    /// for indexes SQLite creates automatically. In both cases the index is treated as absent.
    /// </summary>
    private static async Task<string?> GetIndexSqlAsync(DbConnection connection, string indexName, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='index' AND name=$name;";
        var p = cmd.CreateParameter();
        p.ParameterName = "$name";
        p.Value = indexName;
        cmd.Parameters.Add(p);
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result as string;
    }

    private static async Task ExecuteAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Embedded double quotes are doubled. Example: a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string name)
        => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Thêm cột <paramref name="columnName"/> vào bảng <paramref name="tableName"/> nếu chưa tồn tại.
    /// </summary>
    public static async Task EnsureColumnExistsAsync(
        DbConnection connection,
        string tableName,
        string columnName,
        string columnDefinition,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        ArgumentException.ThrowIfNullOrWhiteSpace(columnName);
        ArgumentException.ThrowIfNullOrWhiteSpace(columnDefinition);

        try
        {
            await using var checkCmd = connection.CreateCommand();
            checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=$tableName;";
            var pt = checkCmd.CreateParameter();
            pt.ParameterName = "$tableName";
            pt.Value = tableName;
            checkCmd.Parameters.Add(pt);

            // The table is checked first so that ALTER TABLE is never attempted on a table an
            // older schema lacks.
            if (await checkCmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is null)
            {
                // Bảng chưa tồn tại — bỏ qua.
                return;
            }

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({QuoteIdentifier(tableName)});";

            bool exists = false;
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (reader.GetString(1).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }

            if (!exists)
            {
                await using var alterCmd = connection.CreateCommand();
                // columnDefinition is inserted verbatim, so it must be valid SQLite type and
                // constraint text, such as "TEXT".
                alterCmd.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(columnName)} {columnDefinition};";
                await alterCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tạo các chỉ mục hỗ trợ truy vấn thống kê dashboard. Idempotent
    /// (<c>CREATE INDEX IF NOT EXISTS</c>). Lỗi khi tạo từng index chỉ được ghi log, không ném ra.
    /// </summary>
    public static async Task EnsurePerformanceIndexesAsync(
        DbConnection connection,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var indexes = new[]
        {
            // 1) Thống kê trang theo trạng thái QC/OCR và dung lượng.
            ("IX_Pages_StatsCover",
             "CREATE INDEX IF NOT EXISTS \"IX_Pages_StatsCover\"\n" +
             "ON \"Pages\" (\"IsDeleted\", \"QcStatus\", \"OcrStatus\", \"FileSize\");"),

            // 2) Lọc hồ sơ đã xóa/archived.
            ("IX_Documents_Active",
             "CREATE INDEX IF NOT EXISTS \"IX_Documents_Active\"\n" +
             "ON \"Documents\" (\"IsDeleted\", \"IsArchivedByResplit\");"),

            // 3) Foreign-key Page→Document, sắp theo số trang.
            ("IX_Pages_DocumentId_PageNumber",
             "CREATE INDEX IF NOT EXISTS \"IX_Pages_DocumentId_PageNumber\"\n" +
             "ON \"Pages\" (\"DocumentId\", \"PageNumber\");"),

            // 4) FK Document→Batch.
            ("IX_Documents_BatchId",
             "CREATE INDEX IF NOT EXISTS \"IX_Documents_BatchId\"\n" +
             "ON \"Documents\" (\"BatchId\");"),

            // 5) FK Batch→Project.
            ("IX_Batches_ProjectId",
             "CREATE INDEX IF NOT EXISTS \"IX_Batches_ProjectId\"\n" +
             "ON \"Batches\" (\"ProjectId\");")
        };

        // Each index has its own try block, so one failure does not block the rest. IF NOT EXISTS
        // checks the name only, so an existing index with that name keeps its current columns.
        foreach ((string name, string sql) in indexes)
        {
            try
            {
                await ExecuteAsync(connection, sql, ct).ConfigureAwait(false);
                log?.Invoke($"[SchemaMigrator] Đã đảm bảo index {name}.");
            }
            catch (Exception ex)
            {
                log?.Invoke($"[SchemaMigrator] Không tạo được index {name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Điểm vào chính – thêm các cột mới còn thiếu vào lược đồ.
    /// </summary>
    public static async Task MigrateAsync(DbConnection connection, CancellationToken ct = default)
    {
        // This only adds columns. Partial unique indexes and performance indexes are created
        // through their own methods.
        await EnsureColumnExistsAsync(connection, "MetadataTemplates", "SpatialFingerprintJson", "TEXT", ct).ConfigureAwait(false);
    }
}
