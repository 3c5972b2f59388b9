using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace RenreLin.Persistence;

/// <summary>
/// Đối chiếu model EF với schema SQLite thực tế: bổ sung MỌI cột model khai báo
/// mà bảng đã có trong DB còn thiếu (DB tạo từ phiên bản cũ hơn).
/// Cột NOT NULL nhận DEFAULT theo thứ tự: bảng LegacyColumnDefaults, default
/// khai báo trong model, rồi default theo kiểu CLR. Chạy lại nhiều lần vẫn an toàn.
/// </summary>
public static class ModelSchemaReconciler
{
    /// <summary>
    /// Outcome of one ReconcileAsync call; a run against a database that already has every model
    /// column returns zero counts and empty lists.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Incremented only after an ALTER succeeds, together with an AddedColumns entry, so the
        /// two always agree.
        /// </summary>
        public int ColumnsAdded { get; set; }
        /// <summary>
        /// Counts entity types whose table exists, not distinct tables: two entity types mapped to
        /// one table count twice.
        /// </summary>
        public int TablesChecked { get; set; }

        /// <summary>Cột đã BỔ SUNG (table.column).</summary>
        public List<string> AddedColumns { get; } = [];
        /// <summary>
        /// One message per table whose columns could not be read or per column whose ALTER failed;
        /// entries here never stop the run.
        /// </summary>
        public List<string> Errors { get; } = [];
    }

    /// <summary>Bảng → tập cột mà model EF đang khai báo (chỉ đường sở hữu).</summary>
    public static Dictionary<string, List<string>> GetModelColumns(DbContext dbContext)
    {
        ArgumentNullException.ThrowIfNull(dbContext);

        // Table names are keyed case-insensitively, but each column list is deduplicated with
        // List.Contains, which compares case-sensitively.
        Dictionary<string, List<string>> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (IEntityType entityType in dbContext.Model.GetEntityTypes())
        {
            // Owned types and view-mapped types are skipped with the same filter ReconcileAsync
            // uses, so owned properties stored in the owner's table do not appear in its list.
            if (entityType.IsOwned() || entityType.GetViewName() is not null)
            {
                continue;
            }

            string? table = entityType.GetTableName();
            if (string.IsNullOrWhiteSpace(table))
            {
                continue;
            }

            // Several entity types can map to one table name; their columns are merged into the
            // first list created for that name.
            if (!result.TryGetValue(table, out List<string>? columns))
            {
                columns = [];
                result[table] = columns;
            }

            foreach (IProperty property in entityType.GetProperties())
            {
                // Properties whose column name is null or blank are left out of the list.
                string? column = property.GetColumnName();
                if (!string.IsNullOrWhiteSpace(column) && !columns.Contains(column))
                {
                    columns.Add(column);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Thêm các cột còn thiếu vào những bảng đã tồn tại; bảng chưa có bị bỏ qua.
    /// </summary>
    public static async Task<Result> ReconcileAsync(
        DbContext dbContext,
        DbConnection connection,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dbContext);
        ArgumentNullException.ThrowIfNull(connection);

        Result result = new();
        // The table list is read once before the loop and outside any try, so a failure here (for
        // example on a connection that is not open) propagates to the caller instead of landing in
        // Errors.
        HashSet<string> existingTables = await GetTableNamesAsync(connection, ct).ConfigureAwait(false);
        foreach (IEntityType entityType in dbContext.Model.GetEntityTypes())
        {
            // Cancellation is checked once per entity type and is also passed to every command.
            ct.ThrowIfCancellationRequested();
            if (entityType.IsOwned() || entityType.GetViewName() is not null)
            {
                continue;
            }

            // Matching against existingTables is case-insensitive because GetTableNamesAsync
            // builds an OrdinalIgnoreCase set.
            string? table = entityType.GetTableName();
            if (string.IsNullOrWhiteSpace(table) || !existingTables.Contains(table))
            {
                // Bảng chưa có: do EnsureCreated tạo từ model (luôn đủ cột).
                continue;
            }

            // Counted before the columns are read, so a table whose column read fails still counts
            // as checked.
            result.TablesChecked++;
            HashSet<string> actualColumns;
            try
            {
                // A read failure for one table is recorded, and only that table is skipped.
                actualColumns = await GetColumnNamesAsync(connection, table, ct).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                result.Errors.Add($"{table}: không đọc được danh sách cột ({exception.Message})");
                continue;
            }

            foreach (IProperty property in entityType.GetProperties())
            {
                string? column = property.GetColumnName();
                // actualColumns ignores case, so a model column "Name" matches an existing "name"
                // and is not added again.
                if (string.IsNullOrWhiteSpace(column) || actualColumns.Contains(column))
                {
                    continue;
                }

                // Example: a non-nullable ScanDpi on ProcessingProfiles with store type INTEGER
                // becomes "INTEGER NOT NULL DEFAULT 300" via LegacyColumnDefaults.
                string definition = BuildColumnDefinition(property, table);
                try
                {
                    // Each ALTER runs as its own statement, so columns added before a later
                    // failure stay in place; a rerun skips them because table_info then lists
                    // them.
                    await ExecuteAsync(
                        connection,
                        $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition};",
                        ct).ConfigureAwait(false);
                    result.ColumnsAdded++;
                    result.AddedColumns.Add($"{table}.{column}");
                    log?.Invoke($"[SchemaReconciler] Đã thêm cột thiếu {table}.{column} ({definition}).");
                }
                catch (Exception exception)
                {
                    // A failed column is recorded and logged, and the loop continues with the next
                    // property.
                    result.Errors.Add($"{table}.{column}: {exception.Message}");
                    log?.Invoke($"[SchemaReconciler] Không thêm được {table}.{column}: {exception.Message}");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Giá trị mặc định lịch sử cho cột NOT NULL được bổ sung vào DB cũ.
    /// Khoá: "Bảng.Cột".
    /// </summary>
    public static IReadOnlyDictionary<string, object?> LegacyColumnDefaults { get; } =
        new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["SeparationProfiles.ProfileVersion"] = 1,
            ["SeparationProfiles.IsActive"] = true,
            ["SeparationProfiles.EnableQrSeparator"] = true,
            ["SeparationProfiles.BlankPageThreshold"] = 97,
            ["SeparationProfiles.BlankPageConsecutiveCount"] = 1,
            ["SeparationProfiles.BlankPageDuplexGuard"] = true,
            ["SeparationProfiles.AutoKeepThreshold"] = 0.15,
            ["SeparationProfiles.AutoSplitThreshold"] = 0.85,
            ["SeparationProfiles.MinOcrConfidenceForSignal"] = 60.0,
            ["SeparationProfiles.ConflictPolicy"] = "review",
            ["SeparationProfiles.MinPagesPerDocument"] = 1,
            ["SeparationProfiles.MinSeparationBetweenBreaks"] = 1,
            ["SeparationProfiles.Name"] = string.Empty,
            ["ProcessingProfiles.BlankPageDeleteThreshold"] = 98.5,
            ["ProcessingProfiles.ScanDpi"] = 300,
            ["ProcessingProfiles.OrientationMinConfidence"] = 0.85,
            ["ProcessingProfiles.DespeckleMaxAreaAt300Dpi"] = 25,
            ["ProcessingProfiles.DespeckleMaxDimAt300Dpi"] = 7,
            ["ProcessingProfiles.HoleDiameterMmMin"] = 5.0,
            ["ProcessingProfiles.HoleDiameterMmMax"] = 12.0,
            ["ProcessingProfiles.HoleMarginMm"] = 15.0,
            ["ProcessingProfiles.Name"] = string.Empty,
            ["ProcessingProfiles.BinarizationMethod"] = "Otsu",
            ["ProcessingProfiles.HoleScope"] = "Both",
            ["ScanProfiles.Name"] = string.Empty,
            ["ScanProfiles.AutoRotate"] = true,
            ["ScanProfiles.AutoDespeckle"] = true,
            ["ScanProfiles.AutoHolePunchRemoval"] = true,
            ["ScanProfiles.AutoCornerHoleRemoval"] = true,
            ["ScanProfiles.AutoTearRemoval"] = true,
            ["ScanProfiles.AutoRemoveBlankPages"] = true,
            ["ScanProfiles.BlankPageAction"] = "Remove",
            ["ScanProfiles.ImageFormat"] = "TIFF",
            ["ScanProfiles.NamingTemplate"] = "{ProjectCode}_{BatchCode}_{DocumentCode}",
            ["ScanProfiles.OcrConfigJson"] = string.Empty,
            ["ScanProfiles.ProcessingConfigJson"] = string.Empty,
            ["ScanProfiles.StoragePath"] = string.Empty,
            ["ScanProfiles.InterPageDelayMs"] = 500,
            ["ScanProfiles.StabilizationDelayMs"] = 500,
            ["Documents.Code"] = string.Empty,
            ["Documents.IsArchivedByResplit"] = false,
            ["Pages.OriginalFilePath"] = string.Empty,
            ["DocumentStructureJournals.Reason"] = string.Empty,
            ["ActivityLogs.UserId"] = string.Empty,
            ["ActivityLogs.UserName"] = string.Empty,
            ["ActivityLogs.UserRole"] = string.Empty,
            ["ActivityLogs.IpAddress"] = string.Empty,
            ["ActivityLogs.DeviceName"] = string.Empty
        };

    /// <summary>
    /// Trace: a nullable string property returns just "TEXT"; a non-nullable IsActive on
    /// SeparationProfiles with store type INTEGER returns "INTEGER NOT NULL DEFAULT 1".
    /// </summary>
    private static string BuildColumnDefinition(IProperty property, string table)
    {
        // InferStoreType is consulted only when the model gives no store type for the property.
        string columnType = property.GetColumnType();
        if (string.IsNullOrWhiteSpace(columnType))
        {
            columnType = InferStoreType(property.ClrType);
        }

        // Cột NOT NULL thêm vào bảng đã có dữ liệu cần DEFAULT để các dòng cũ hợp lệ.
        if (property.IsNullable)
        {
            return columnType;
        }

        return columnType + " NOT NULL DEFAULT " + FormatDefault(ResolveDefault(property, table));
    }

    /// <summary>
    /// Ưu tiên thứ tự: (1) LegacyColumnDefaults theo "Bảng.Cột", (2) default khai báo
    /// trong model nếu khác default CLR, (3) default theo kiểu CLR.
    /// </summary>
    private static object? ResolveDefault(IProperty property, string table)
    {
        string? column = property.GetColumnName();
        // The key joins the table name as passed with the column name and is looked up
        // case-insensitively, so "separationprofiles.autokeepthreshold" still resolves to 0.15.
        if (!string.IsNullOrWhiteSpace(column)
            && LegacyColumnDefaults.TryGetValue($"{table}.{column}", out object? legacy))
        {
            return legacy;
        }

        object? modelDefault = property.GetDefaultValue();
        // A model default equal to the CLR default (0, false, empty string) falls through to the
        // type default, which normally produces the same literal.
        if (modelDefault is not null && !IsClrDefault(modelDefault, property.ClrType))
        {
            return modelDefault;
        }

        // Nullable<T> is unwrapped, so an int? configured as required still gets 0 rather than
        // NULL.
        Type clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
        return DefaultForClrType(clrType);
    }

    /// <summary>Giá trị mặc định CLR theo kiểu (fallback an toàn cho kiểu lạ).</summary>
    private static object? DefaultForClrType(Type type)
    {
        if (type == typeof(string))
        {
            return string.Empty;
        }

        if (type == typeof(Guid))
        {
            return Guid.Empty;
        }

        if (type == typeof(DateTime))
        {
            // FormatDefault writes this as '0001-01-01 00:00:00'.
            return new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        if (type == typeof(DateTimeOffset))
        {
            // FormatDefault converts this to UTC and writes '1970-01-01 00:00:00'.
            return DateTimeOffset.UnixEpoch;
        }

        if (type == typeof(TimeSpan))
        {
            return TimeSpan.Zero;
        }

        if (type == typeof(byte[]))
        {
            // Written by FormatDefault as the empty blob literal X''.
            return Array.Empty<byte>();
        }

        if (type == typeof(bool))
        {
            return false;
        }

        if (type == typeof(float))
        {
            return 0f;
        }

        if (type == typeof(double))
        {
            return 0d;
        }

        if (type == typeof(decimal))
        {
            return 0m;
        }

        // số nguyên, enum và mọi kiểu khác: 0
        return 0;
    }

    /// <summary>Giá trị có bằng giá trị mặc định CLR của kiểu hay không.</summary>
    private static bool IsClrDefault(object value, Type clrType)
    {
        // Unwrapping Nullable<T> lets an int? model default of 0 count as the CLR default.
        Type clr = Nullable.GetUnderlyingType(clrType) ?? clrType;
        if (clr.IsEnum)
        {
            // Enums compare by numeric value, so any member whose value is 0 counts as the
            // default.
            return Convert.ToInt64(value) == 0;
        }

        if (clr == typeof(string))
        {
            return value is string s && s.Length == 0;
        }

        if (clr == typeof(bool))
        {
            return value is bool b && !b;
        }

        if (clr == typeof(Guid))
        {
            return value is Guid g && g == Guid.Empty;
        }

        if (clr == typeof(DateTime))
        {
            return value is DateTime dt && dt == default;
        }

        try
        {
            // Remaining types compare through double: 0m, 0L and 0f all count as default. Types
            // Convert cannot turn into double, such as TimeSpan or DateTimeOffset, throw and are
            // treated as non-default, so their model default is kept.
            return Convert.ToDouble(value, CultureInfo.InvariantCulture) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Kiểu SQLite suy từ kiểu C# (cột thiếu hẳn, không có ColumnType).</summary>
    private static string InferStoreType(Type clrType)
    {
        // Enums map to INTEGER, matching FormatDefault, which writes enums as their numeric value;
        // decimal maps to REAL.
        Type type = Nullable.GetUnderlyingType(clrType) ?? clrType;
        if (type == typeof(bool) || type == typeof(byte) || type == typeof(sbyte)
            || type == typeof(short) || type == typeof(ushort) || type == typeof(int)
            || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type.IsEnum)
        {
            return "INTEGER";
        }

        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
        {
            return "REAL";
        }

        if (type == typeof(byte[]))
        {
            return "BLOB";
        }

        return "TEXT";   // string, DateTime, Guid, DateTimeOffset, TimeSpan
    }

    /// <summary>Định dạng literal SQL (literal đã escape, phạm vi code nội bộ).</summary>
    private static string FormatDefault(object? value)
    {
        if (value is null)
        {
            return "NULL";
        }

        // Examples: "it's" becomes 'it''s', true becomes 1, and 98.5 stays 98.5 in any culture
        // because of InvariantCulture. TimeSpan.FromSeconds(1) becomes 10000000 ticks, an int such
        // as 500 falls to the last arm, and DateTime loses fractional seconds without any Kind
        // conversion.
        return value switch
        {
            string s => "'" + s.Replace("'", "''") + "'",
            bool b => b ? "1" : "0",
            Guid g => $"'{g}'",
            DateTime dt => $"'{dt:yyyy-MM-dd HH:mm:ss}'",
            DateTimeOffset dto => $"'{dto.UtcDateTime:yyyy-MM-dd HH:mm:ss}'",
            TimeSpan ts => ts.Ticks.ToString(CultureInfo.InvariantCulture),
            byte[] blob => "X'" + Convert.ToHexString(blob) + "'",
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d2 => d2.ToString(CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "NULL"
        };
    }

    private static async Task<HashSet<string>> GetTableNamesAsync(DbConnection connection, CancellationToken ct)
    {
        // Every sqlite_master entry of type 'table' is included, internal SQLite tables as well;
        // case-insensitive lookup matches SQLite's handling of ASCII identifiers.
        HashSet<string> tables = new(StringComparer.OrdinalIgnoreCase);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table';";
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            tables.Add(reader.GetString(0));
        }

        return tables;
    }

    private static async Task<HashSet<string>> GetColumnNamesAsync(DbConnection connection, string table, CancellationToken ct)
    {
        // Case-insensitive so that the containment check in ReconcileAsync follows SQLite's ASCII
        // case-insensitive column names.
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info(\"{table}\");";   // col name index 1
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(1));
        }

        return columns;
    }

    private static async Task ExecuteAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        // Runs on the caller's open connection, with no transaction assigned to the command; the
        // affected-row count from the DDL is discarded.
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
