using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Persistence.Repositories;
using RenreLin.Persistence.Services;

namespace RenreLin.Persistence.Tests;

public class PersistenceTests : IDisposable
{
    /// <summary>
    /// Unique per instance, so each test instance gets its own database file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rl-persist-" + Guid.NewGuid().ToString("N"));
    private readonly string _dbPath;
    private readonly ServiceProvider _services;

    public PersistenceTests()
    {
        Directory.CreateDirectory(_dir);
        _dbPath = Path.Combine(_dir, "digitization.db");

        // The registrations of 017's DependencyInjection.AddRenreLinServices for this part.
        var services = new ServiceCollection();
        services.AddSingleton<SqlitePragmaInterceptor>();
        // Both the context and its options are scoped, and the interceptor comes from the provider
        // that builds each context.
        services.AddDbContext<AppDbContext>((sp, options) =>
            options
                .UseSqlite(SqliteConnectionFactory.Create(_dbPath))
                .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        services.AddScoped<IProjectRepository, ProjectRepository>();
        services.AddScoped<IBatchRepository, BatchRepository>();
        services.AddScoped<IAppSettingsService, AppSettingsService>();
        _services = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        // Pooled SQLite connections keep the file open; clearing the pools lets the folder be
        // deleted, and any remaining delete failure is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }

    private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        // A scope per call disposes its context afterwards, so no tracked entity carries over into
        // the next call.
        using var scope = _services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    private Task CreateSchemaAsync()
        => InScopeAsync(sp => sp.GetRequiredService<AppDbContext>().Database.EnsureCreatedAsync());

    /// <summary>
    /// CallerFilePath fills here with the path of this source file, so App.xaml.cs is found
    /// relative to the test sources rather than the working directory.
    /// </summary>
    private static string AppStartupSource([CallerFilePath] string here = "")
        => File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "../../008_RenreLinDesktop/src/App.xaml.cs"));

    [Fact]
    public async Task Created_schema_has_every_table_column_and_index_the_upgrade_code_names()
    {
        await CreateSchemaAsync();

        var expected = new List<(string Table, string Column)>();
        var source = AppStartupSource();
        // Collects expected table and column pairs from the startup source:
        // EnsureColumnExistsAsync calls, ALTER TABLE ADD COLUMN statements, and each line of a
        // CREATE TABLE IF NOT EXISTS body that starts with a name followed by TEXT, INTEGER or
        // REAL.
        foreach (Match m in Regex.Matches(source, @"EnsureColumnExistsAsync\(conn, ""(\w+)"", ""(\w+)"""))
            expected.Add((m.Groups[1].Value, m.Groups[2].Value));
        foreach (Match m in Regex.Matches(source, @"ALTER TABLE (\w+) ADD COLUMN (\w+)"))
            expected.Add((m.Groups[1].Value, m.Groups[2].Value));
        foreach (Match table in Regex.Matches(source, @"CREATE TABLE IF NOT EXISTS (\w+) \(([^;]*?)\);"))
            foreach (Match column in Regex.Matches(table.Groups[2].Value, @"^\s*(\w+) (TEXT|INTEGER|REAL)", RegexOptions.Multiline))
                expected.Add((table.Groups[1].Value, column.Groups[1].Value));
        // The columns of the partial unique indexes must exist too, plus one column added by name.
        foreach (var (table, _, columns) in SqliteSchemaMigrator.PartialUniqueIndexes)
            expected.AddRange(columns.Select(c => (table, c)));
        expected.Add(("MetadataTemplates", "SpatialFingerprintJson"));
        // Guards against the patterns silently matching nothing: more than 300 pairs are expected.
        Assert.True(expected.Count > 300);

        await using var conn = new SqliteConnection(SqliteConnectionFactory.Create(_dbPath));
        await conn.OpenAsync();
        var actual = new HashSet<(string, string)>();
        foreach (var table in expected.Select(e => e.Table).Distinct())
        {
            await using var cmd = conn.CreateCommand();
            // Each row of table_info describes one column, with its name at ordinal 1. A table
            // that does not exist gives no rows, so all of its expected columns show up as
            // missing.
            cmd.CommandText = $"PRAGMA table_info(\"{table}\");";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) actual.Add((table, reader.GetString(1)));
        }
        // Distinct reports each missing pair once, even if several patterns named it.
        Assert.Empty(expected.Where(e => !actual.Contains(e)).Distinct());

        // Unique indexes are created partial already, and the dashboard's INDEXED BY names exist.
        Assert.Equal(0, await SqliteSchemaMigrator.EnsureAllPartialUniqueIndexesAsync(conn));
        var indexes = new Dictionary<string, string>();
        await using (var cmd = conn.CreateCommand())
        {
            // The sql IS NOT NULL filter leaves out SQLite's automatic indexes, which have no
            // stored SQL.
            cmd.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='index' AND sql IS NOT NULL;";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) indexes[reader.GetString(0)] = reader.GetString(1);
        }
        // Each partial unique index must cover active rows only.
        foreach (var (_, name, _) in SqliteSchemaMigrator.PartialUniqueIndexes)
            Assert.Contains("WHERE \"IsDeleted\" = 0", indexes[name]);
        foreach (var name in new[] { "IX_Pages_StatsCover", "IX_Documents_Active", "IX_Pages_DocumentId_PageNumber", "IX_Documents_BatchId", "IX_Batches_ProjectId" })
            Assert.True(indexes.ContainsKey(name), name);
    }

    [Fact]
    public async Task Deleted_project_is_restored_with_its_batch_and_codes_made_unique_again()
    {
        await CreateSchemaAsync();
        // Codes must be unique only among active rows, as the steps below show.
        var project = new Project { Code = "PRJ-001", Name = "Hồ sơ 2024" };
        var batch = new Batch { ProjectId = project.Id, Code = "BATCH-001" };
        await InScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IProjectRepository>().AddAsync(project);
            return await sp.GetRequiredService<IBatchRepository>().AddAsync(batch);
        });

        // Deleting hides the project from GetAllAsync and lists it among deleted projects, and its
        // batch can no longer be found by code.
        await InScopeAsync(async sp => { await sp.GetRequiredService<IProjectRepository>().DeleteAsync(project.Id); return 0; });
        await InScopeAsync(async sp =>
        {
            var projects = sp.GetRequiredService<IProjectRepository>();
            Assert.Empty(await projects.GetAllAsync());
            Assert.Single(await projects.GetDeletedProjectsAsync());
            Assert.Null(await sp.GetRequiredService<IBatchRepository>().GetByCodeAsync("BATCH-001"));
            return 0;
        });

        // The deleted codes may be reused by new active rows (partial unique indexes).
        var reuse = new Project { Code = "PRJ-001", Name = "Mới" };
        await InScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IProjectRepository>().AddAsync(reuse);
            return await sp.GetRequiredService<IBatchRepository>().AddAsync(new Batch { ProjectId = reuse.Id, Code = "BATCH-001" });
        });

        // Restore goes through the concrete ProjectRepository. Because active rows now hold
        // PRJ-001 and BATCH-001, the restored project comes back as PRJ-002 and its batch as
        // BATCH-002.
        var restored = await InScopeAsync(sp => ((ProjectRepository)sp.GetRequiredService<IProjectRepository>()).RestoreAsync(project.Id));
        Assert.NotNull(restored);
        Assert.Equal("PRJ-002", restored!.Code);
        await InScopeAsync(async sp =>
        {
            var batches = await sp.GetRequiredService<IBatchRepository>().GetByProjectIdAsync(project.Id);
            Assert.Equal("BATCH-002", Assert.Single(batches).Code);
            // The restored project and the reused one are both active.
            Assert.Equal(2, (await sp.GetRequiredService<IProjectRepository>().GetAllAsync()).Count);
            return 0;
        });

        // Two active rows with one code are still refused.
        await Assert.ThrowsAsync<DbUpdateException>(() => InScopeAsync(sp =>
            sp.GetRequiredService<IProjectRepository>().AddAsync(new Project { Code = "PRJ-002", Name = "Trùng" })));
    }

    [Fact]
    public async Task Older_database_gets_missing_columns_and_partial_indexes()
    {
        // Hand-built older schema: two tables missing model columns, one existing row, and a plain
        // unique index on Projects.Code.
        await using (var conn = new SqliteConnection(SqliteConnectionFactory.Create(_dbPath)))
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE SeparationProfiles (Id TEXT PRIMARY KEY, CreatedAt TEXT NOT NULL, IsDeleted INTEGER NOT NULL, Name TEXT NOT NULL);
                INSERT INTO SeparationProfiles VALUES ('6f2a4b7e-0000-0000-0000-000000000001', '2024-01-01 00:00:00', 0, 'Cũ');
                CREATE TABLE Projects (Id TEXT PRIMARY KEY, CreatedAt TEXT NOT NULL, IsDeleted INTEGER NOT NULL, Code TEXT NOT NULL, Name TEXT NOT NULL);
                CREATE UNIQUE INDEX IX_Projects_Code ON Projects (Code);
                """;
            await cmd.ExecuteNonQueryAsync();
        }

        var result = await InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<AppDbContext>();
            var conn = db.Database.GetDbConnection();
            await conn.OpenAsync();
            // The test expects 1 here, for the one plain unique index, against 0 on a freshly
            // created schema.
            Assert.Equal(1, await SqliteSchemaMigrator.EnsureAllPartialUniqueIndexesAsync(conn));
            // ReconcileAsync compares the model with the live tables and adds the missing columns;
            // on this database it must count two tables checked.
            return await ModelSchemaReconciler.ReconcileAsync(db, conn);
        });

        Assert.Empty(result.Errors);
        Assert.Equal(2, result.TablesChecked);
        Assert.Contains("SeparationProfiles.BlankPageThreshold", result.AddedColumns);
        Assert.Contains("Projects.StoragePath", result.AddedColumns);
        var old = await InScopeAsync(sp => sp.GetRequiredService<AppDbContext>().SeparationProfiles.SingleAsync());
        // The existing row takes the values of the added columns: 97, true, 0.85 and review.
        Assert.Equal(97, old.BlankPageThreshold);
        Assert.True(old.EnableQrSeparator);
        Assert.Equal(0.85, old.AutoSplitThreshold);
        Assert.Equal("review", old.ConflictPolicy);
    }

    [Fact]
    public async Task Legacy_data_root_paths_are_rebased_once()
    {
        await CreateSchemaAsync();
        var project = new Project { Code = "PRJ-001", Name = "Cũ", StoragePath = "/old/RenreLin/projects/PRJ-001" };
        var batch = new Batch { ProjectId = project.Id, Code = "BATCH-001" };
        var document = new Document { BatchId = batch.Id, Code = "DOC-001" };
        var page = new Page { DocumentId = document.Id, PageNumber = 1, OriginalFilePath = "/old/RenreLin/projects/PRJ-001/batches/BATCH-001/originals/p1.tif" };
        await InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<AppDbContext>();
            db.AddRange(project, batch, document, page);
            await db.SaveChangesAsync();
            await sp.GetRequiredService<IAppSettingsService>().SetValueAsync("DefaultStoragePath", "/old/RenreLin/projects");
            return 0;
        });

        // The first run gives the old root with a trailing slash and changes three values,
        // matching the project path, page path and DefaultStoragePath setting checked below. The
        // second run, without the slash, changes none.
        var updated = await InScopeAsync(sp => LegacyDataRootPathMigrator.MigrateAsync(sp.GetRequiredService<AppDbContext>(), "/old/RenreLin/", "/data/MimeRio"));
        var again = await InScopeAsync(sp => LegacyDataRootPathMigrator.MigrateAsync(sp.GetRequiredService<AppDbContext>(), "/old/RenreLin", "/data/MimeRio"));

        Assert.Equal(3, updated);
        Assert.Equal(0, again);
        await InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<AppDbContext>();
            Assert.Equal("/data/MimeRio/projects/PRJ-001", (await db.Projects.SingleAsync()).StoragePath);
            Assert.Equal("/data/MimeRio/projects/PRJ-001/batches/BATCH-001/originals/p1.tif", (await db.Pages.SingleAsync()).OriginalFilePath);
            Assert.Equal("/data/MimeRio/projects", await sp.GetRequiredService<IAppSettingsService>().GetValueAsync("DefaultStoragePath"));
            return 0;
        });
    }

    [Fact]
    public async Task Legacy_data_root_rebase_that_fails_is_not_marked_done_and_runs_again()
    {
        await CreateSchemaAsync();
        await InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<AppDbContext>();
            db.Add(new Project { Code = "PRJ-001", Name = "Cũ", StoragePath = "/old/RenreLin/projects/PRJ-001" });
            await db.SaveChangesAsync();
            // The trigger aborts every UPDATE on Projects, so the rebase fails while the trigger
            // is in place.
            return await db.Database.ExecuteSqlRawAsync("CREATE TRIGGER busy BEFORE UPDATE ON Projects BEGIN SELECT RAISE(ABORT, 'database is locked'); END");
        });
        Task<int> Migrate() => InScopeAsync(sp => LegacyDataRootPathMigrator.MigrateAsync(sp.GetRequiredService<AppDbContext>(), "/old/RenreLin", "/data/MimeRio"));

        await Assert.ThrowsAnyAsync<Exception>(Migrate);
        // With the trigger dropped, the next run must rebase the one project path, which shows
        // that the failed run was not recorded as done.
        await InScopeAsync(sp => sp.GetRequiredService<AppDbContext>().Database.ExecuteSqlRawAsync("DROP TRIGGER busy"));

        Assert.Equal(1, await Migrate());
    }

    [Theory]
    [InlineData("../outside.tif")]
    [InlineData("projects/../../outside.tif")]
    [InlineData("/etc/passwd")]
    public void File_storage_refuses_paths_outside_its_root(string relativePath)
    {
        // Relative paths with .. segments, or rooted paths, that resolve outside the root throw
        // UnauthorizedAccessException; a backslash-separated relative path still resolves under
        // the root.
        var storage = new LocalFileStorage(Path.Combine(_dir, "storage"));
        Assert.Throws<UnauthorizedAccessException>(() => storage.GetAbsolutePath(relativePath));
        Assert.Equal(Path.Combine(_dir, "storage", "projects", "p1.tif"), storage.GetAbsolutePath("projects\\p1.tif"));
    }
}
