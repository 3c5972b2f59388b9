/*
 * Builds a standalone dependency-injection container over a fresh SQLite file in a per-instance
 * temp folder. The static constructor sets the data-root environment variable before any instance
 * exists. The constructor then registers services, builds the provider with scope and build
 * validation, and creates the schema in a throwaway scope. Dispose tears down in the reverse
 * order: provider first, then SQLite pools, then the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Persistence.Services;
using RenreLin.Shared;

namespace RenreLin.Application.Tests;

// The storage, archival and backup registrations of 017's DependencyInjection.AddRenreLinServices, on a temp database.
public sealed class StorageTestHost : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "rl-storage-" + Guid.NewGuid().ToString("N"));
    public string DatabasePath { get; }
    public ServiceProvider Services { get; }

    static StorageTestHost()
    {
        // AppPaths resolves its data root once a process: point it at a temp folder unless a test already did.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VHDOC_DATA_DIR")))
        {
            Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", Path.Combine(Path.GetTempPath(), "rl-app-data"));
        }
    }

    public StorageTestHost(string? databasePath = null)
    {
        Directory.CreateDirectory(Dir);
        // The database defaults to database/digitization.db under Dir. A caller-supplied path may
        // lie elsewhere, and its directory is created either way.
        DatabasePath = databasePath ?? Path.Combine(Dir, "database", "digitization.db");
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<SqlitePragmaInterceptor>();
        // Both the context and its options are scoped, so each scope gets its own options. The
        // singleton interceptor is resolved through that scope's provider.
        services.AddDbContext<AppDbContext>((sp, options) =>
            options
                .UseSqlite(SqliteConnectionFactory.Create(DatabasePath))
                .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        services.AddScoped<IAppSettingsService, AppSettingsService>();
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<IDsrService, DsrService>();
        services.AddScoped<IArchivalService, ArchivalService>();
        services.AddScoped<IFixityService, FixityService>();
        services.AddScoped<IOaisPackagingService, OaisPackagingService>();
        services.AddSingleton<BackupService>();
        services.AddScoped<StorageAnalyzerService>();
        services.AddScoped<SqliteMaintenanceService>();
        services.AddSingleton<PaddlePackageService>();
        // ValidateOnBuild fails the build if any registration cannot be constructed.
        // ValidateScopes throws if a scoped service is resolved from the root or captured by a
        // singleton.
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });

        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    }

    public static string DataRoot => AppPaths.DataRoot;

    public static void WriteFile(string path, int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes size bytes counting up from zero and wrapping after 255, so size 300 gives bytes
        // 0 to 255 followed by 0 to 43. The directory is created first.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
    }

    public void Dispose()
    {
        Services.Dispose();
        // Pooled connections keep the database file open, so the pools are cleared before the
        // delete. A failed delete is swallowed so that Dispose never throws.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }
}

// Tests that write under AppPaths.DataRoot (temp, logs, projects, paddle_worker) run one after another.
[CollectionDefinition("DataRoot")]
public class DataRootCollection
{
}
