using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;

namespace RenreLin.Persistence.Services;

/// <summary>
/// One-time persistent path rewriter: when the user switches the app's DataRoot
/// from <c>D:\RenreLin</c> to <c>D:\MimeRio</c>, every absolute path saved in the database
/// (project roots, page file paths, scan profiles, …) still points at the OLD folder.
/// Because page reads resolve directly from the saved path (no base-path recomputation),
/// those pages end up "missing" even though the files are physically present in the new root —
/// the user sees a broken / missing scan view.
///
/// This migrator rebases every known path column in one pass: replace the OLD root prefix with
/// the NEW root prefix, so every page already in DB points to the right file again.
/// Guarded by a marker key so it runs exactly once per database.
/// </summary>
public static class LegacyDataRootPathMigrator
{
    /// <summary>
    /// The marker's value records the prefix the database was last migrated to, so switching to yet
    /// another root later still triggers a run.
    /// </summary>
    private const string MarkerKey = "DataRootMigratedToMimeRio";

    /// <summary>
    /// (Table, Column) pairs that store an absolute file/folder path and therefore need rebasing.
    /// </summary>
    private static readonly (string Table, string Column)[] PathColumns =
    {
        ("Projects", "StoragePath"),
        ("Pages", "OriginalFilePath"),
        ("Pages", "ProcessedFilePath"),
        ("Pages", "ThumbnailPath"),
        ("RawPages", "OriginalFilePath"),
        ("RawPages", "ThumbnailPath"),
        ("ScanProfiles", "StoragePath"),
        ("SeparationProfiles", "AiModelPath"),
        ("ExportProfiles", "CustomExportPath"),
        ("DocumentVersionFiles", "FilePath"),
        ("SignatureRecords", "SignedFilePath"),
        ("SignatureAppearanceProfiles", "SignatureImagePath"),
        ("ArchivalPackages", "PackagePath"),
        ("DsrRequests", "ExportArtifactPath"),
        ("FixityCheckLogs", "FilePath")
    };

    /// <summary>Settings rows that store an absolute path.</summary>
    private static readonly string[] PathSettingKeys =
    {
        "DefaultStoragePath",
        "DigitalSigning:ImagePath",
        "ScanFolderPath"
    };

    /// <summary>
    /// Rewrites the old DataRoot prefix to the new one across all path columns and settings.
    /// Returns the number of rows touched (0 if nothing to do / already migrated).
    /// </summary>
    public static async Task<int> MigrateAsync(AppDbContext db, string legacyRoot, string newRoot, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(legacyRoot) || string.IsNullOrWhiteSpace(newRoot))
            return 0;

        // Trailing separators are trimmed so that "D:\RenreLin\" and "D:\RenreLin" are treated as
        // the same root, with no separator at the end of the prefix. Example: "D:\RenreLin\"
        // becomes "D:\RenreLin".
        var oldPrefix = legacyRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var newPrefix = newRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Nothing to rewrite if paths are identical.
        if (string.Equals(oldPrefix, newPrefix, StringComparison.OrdinalIgnoreCase))
            return 0;

        // Already migrated once → skip (DB rows now carry the new prefix).
        var marker = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == MarkerKey, ct);
        // This skips only when the marker holds this exact new prefix, compared
        // case-insensitively. A marker for a different root falls through and is overwritten
        // below.
        if (marker is not null && string.Equals(marker.Value, newPrefix, StringComparison.OrdinalIgnoreCase))
            return 0;

        var updated = 0;

        foreach (var (table, column) in PathColumns)
        {
            // A missing table or column skips only that pair. Any other database error leaves the
            // method before the marker is saved, so the whole migration runs again next time.
            try
            {
                updated += await ReplacePrefixAsync(db, table, column, oldPrefix, newPrefix, ct);

                // Paths may also have been stored with a normalized '/' separator instead of '\'.
                // Rebase those too.
                var oldPrefixSlashed = oldPrefix.Replace('\\', '/');
                var newPrefixSlashed = newPrefix.Replace('\\', '/');
                // The '/' pass runs only when the legacy root contains a backslash. For a root
                // that already uses '/', both passes would send the same UPDATE.
                if (!string.Equals(oldPrefixSlashed, oldPrefix, StringComparison.Ordinal))
                {
                    updated += await ReplacePrefixAsync(db, table, column, oldPrefixSlashed, newPrefixSlashed, ct);
                }
            }
            catch (Exception ex) when (IsMissingSchemaError(ex))
            {
                // Column/table missing on an older schema — skip silently.
            }
        }

        foreach (var key in PathSettingKeys)
        {
            try
            {
                updated += await db.Database.ExecuteSqlRawAsync(
                    "UPDATE AppSettings\n" +
                    "SET Value = REPLACE(Value, {0}, {1})\n" +
                    "WHERE Key = {2} AND Value LIKE {0} || '%'",
                    new object[] { oldPrefix, newPrefix, key }, ct);
            }
            catch (Exception ex) when (IsMissingSchemaError(ex))
            {
            }
        }

        // Record the marker so this runs only once.
        if (marker is null)
        {
            // The raw UPDATE statements above take effect as they execute. Only the marker waits
            // for SaveChangesAsync.
            db.AppSettings.Add(new AppSetting
            {
                Key = MarkerKey,
                Value = newPrefix,
                Category = "Migration",
                Description = "Đánh dấu đã chuyển đường dẫn dữ liệu từ RenreLin sang MimeRio",
                CreatedAt = DateTime.UtcNow
            });
        }
        else
        {
            marker.Value = newPrefix;
            marker.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct);
        return updated;
    }

    /// <summary>
    /// This relies on SQLite's error text, so it recognises only that provider's messages.
    /// </summary>
    private static bool IsMissingSchemaError(Exception ex) =>
        ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Table and column names come only from PathColumns and are inserted into the SQL text. The
    /// prefixes travel as parameters {0} and {1}, and the doubled braces keep those placeholders
    /// literal through the interpolation. Example for Pages/ThumbnailPath: "UPDATE Pages SET
    /// ThumbnailPath = REPLACE(ThumbnailPath, {0}, {1}) WHERE ThumbnailPath LIKE {0} || '%'".
    /// </summary>
    private static async Task<int> ReplacePrefixAsync(AppDbContext db, string table, string column, string oldPrefix, string newPrefix, CancellationToken ct)
    {
        var sql =
            $"UPDATE {table} SET {column} = REPLACE({column}, {{0}}, {{1}}) " +
            $"WHERE {column} LIKE {{0}} || '%'";

        return await db.Database.ExecuteSqlRawAsync(sql, new object[] { oldPrefix, newPrefix }, ct);
    }
}
