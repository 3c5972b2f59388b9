/*
 * Integration tests for the sync service against an in-process sync server stub. Each test builds
 * one or more workstations, each with its own SQLite file, local file storage and sync options
 * pointing at the shared stub. The tests then drive enqueue, sync, lock and connectivity calls,
 * checking both the local SyncRecord rows and the stub's records and files. Helpers open a new
 * scope per call because AppDbContext is registered as scoped. Teardown disposes every provider,
 * then the server, then clears the SQLite pools before deleting the temporary folder.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Persistence.Services;
using RenreLin.Shared;
using RenreLin.Shared.Enums;
using RenreLin.Stubs.SyncServer;
using RenreLin.Sync;
using RenreLin.Sync.Interfaces;
using RenreLin.Sync.Services;

namespace RenreLin.Sync.Tests;

public class SyncServiceTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rl-sync-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every provider built is kept here so teardown can dispose it along with the contexts it
    /// created.
    /// </summary>
    private readonly List<ServiceProvider> _providers = new();
    /// <summary>
    /// Assigned in InitializeAsync. Every workstation in a test talks to this one server.
    /// </summary>
    private SyncServerStub _server = null!;

    public Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        _server = new SyncServerStub();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Pooled SQLite connections could keep the database files open, so the pools are cleared
        // after the providers are disposed and before the folder is deleted.
        foreach (var provider in _providers) await provider.DisposeAsync();
        await _server.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }

    // One workstation: its own database and storage, wired as 017's AddRenreLinServices does.
    private async Task<IServiceProvider> WorkstationAsync(OperationMode mode, Guid? workstationId = null)
    {
        // One fresh subfolder serves as both the database location and the file storage root for
        // this workstation.
        var root = Path.Combine(_dir, Guid.NewGuid().ToString("N"));
        var services = new ServiceCollection();
        services.AddSingleton<SqlitePragmaInterceptor>();
        services.AddDbContext<AppDbContext>((sp, options) =>
            options
                .UseSqlite(SqliteConnectionFactory.Create(Path.Combine(root, "digitization.db")))
                .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        services.AddSingleton<IFileStorage>(new LocalFileStorage(root));
        // Without an explicit id, each workstation gets a new Guid. Two workstations built this
        // way are distinct identities, which the conflict and lock tests rely on.
        services.AddRenreLinSync(new SyncOptions { Mode = mode, ServerUrl = _server.Url, WorkstationId = workstationId ?? Guid.NewGuid() });

        var provider = services.BuildServiceProvider();
        _providers.Add(provider);
        using var scope = provider.CreateScope();
        // The schema is created from the model inside a short-lived scope, so no context outlives
        // setup.
        await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreatedAsync();
        return provider;
    }

    private static async Task<Page> AddPageAsync(IServiceProvider sp, string filePath, string fileHash)
    {
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var project = new Project { Code = "PRJ-001", Name = "Lưu trữ" };
        // Parent Ids are read before SaveChanges, so each foreign key takes whatever Id its parent
        // holds when constructed.
        var batch = new Batch { ProjectId = project.Id, Code = "BATCH-001" };
        var document = new Document { BatchId = batch.Id, Code = "DOC-001" };
        var page = new Page { DocumentId = document.Id, PageNumber = 1, OriginalFilePath = filePath, FileHash = fileHash };
        db.AddRange(project, batch, document, page);
        await db.SaveChangesAsync();
        return page;
    }

    private static async Task<SyncRecord> RecordAsync(IServiceProvider sp, Guid entityId)
    {
        using var scope = sp.CreateScope();
        // SingleAsync throws on zero or several matches, so this also checks that exactly one
        // record exists for the entity.
        return await scope.ServiceProvider.GetRequiredService<AppDbContext>().SyncRecords.SingleAsync(r => r.EntityId == entityId);
    }

    private string WriteScan(string name, out string sha256)
    {
        var path = Path.Combine(_dir, name);
        // 4096 random bytes make each scan unique. The hash is lowercase hex SHA-256, 64
        // characters long, the same form stored in FileHash.
        var bytes = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(path, bytes);
        sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        return path;
    }

    [Fact]
    public async Task Queued_page_change_uploads_its_file_and_is_marked_synced()
    {
        var sp = await WorkstationAsync(OperationMode.LocalWithSync);
        var sync = sp.GetRequiredService<ISyncService>();
        var file = WriteScan("page-0001.tif", out var hash);
        var page = await AddPageAsync(sp, file, hash);

        await sync.EnqueueChangeAsync(page.Id, "Page", "Create", "{\"PageNumber\":1}");
        // Enqueueing only writes a local record: one pending change before any server call.
        Assert.Equal(1, sync.PendingSyncCount);

        var result = await sync.SyncNowAsync();

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(1, result.ProcessedCount);
        Assert.Equal(0, sync.PendingSyncCount);
        var record = await RecordAsync(sp, page.Id);
        Assert.Equal(SyncStatus.Synced, record.SyncStatus);
        Assert.NotNull(record.SyncedAt);
        // The server holds exactly one record with the local record's id. Exactly one file exists
        // anywhere under the stub's file root, byte-identical to the scan.
        Assert.Equal(record.Id, Assert.Single(_server.Records).Id);
        var uploaded = Assert.Single(Directory.GetFiles(_server.FilesRoot, "*", SearchOption.AllDirectories));
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(uploaded));
    }

    [Fact]
    public async Task Page_whose_file_does_not_match_its_hash_is_not_synced_and_stays_for_retry()
    {
        var sp = await WorkstationAsync(OperationMode.LocalWithSync);
        var sync = sp.GetRequiredService<ISyncService>();
        // 64 zeros is a well-formed hex hash that the random file will not match, forcing the
        // checksum check to fail.
        var page = await AddPageAsync(sp, WriteScan("page-0001.tif", out _), new string('0', 64));
        await sync.EnqueueChangeAsync(page.Id, "Page", "Create");

        var result = await sync.SyncNowAsync();

        Assert.False(result.Success);
        Assert.Equal(1, result.FailedCount);
        var record = await RecordAsync(sp, page.Id);
        Assert.Equal(SyncStatus.Failed, record.SyncStatus);
        // A failed upload raises RetryCount to 1 and stores the error. The record still counts as
        // pending, so a later SyncNowAsync retries it.
        Assert.Equal(1, record.RetryCount);
        Assert.Contains("Checksum mismatch", record.LastError);
        Assert.Empty(_server.Records);
        Assert.Equal(1, sync.PendingSyncCount);
    }

    [Fact]
    public async Task Older_change_than_another_workstations_is_marked_conflict()
    {
        var a = await WorkstationAsync(OperationMode.LocalWithSync);
        var b = await WorkstationAsync(OperationMode.LocalWithSync);
        var documentId = Guid.NewGuid();

        // Workstation b enqueues first, so its change is older. Workstation a enqueues later and
        // syncs first. When b then syncs, its older change is marked Conflict locally and the
        // server keeps a's data.
        await b.GetRequiredService<ISyncService>().EnqueueChangeAsync(documentId, "Document", "Update", "{\"Title\":\"B\"}");
        await a.GetRequiredService<ISyncService>().EnqueueChangeAsync(documentId, "Document", "Update", "{\"Title\":\"A\"}");
        Assert.Equal(1, (await a.GetRequiredService<ISyncService>().SyncNowAsync()).ProcessedCount);

        var result = await b.GetRequiredService<ISyncService>().SyncNowAsync();

        Assert.Equal(1, result.ConflictCount);
        Assert.Equal(SyncStatus.Conflict, (await RecordAsync(b, documentId)).SyncStatus);
        Assert.Equal("{\"Title\":\"A\"}", Assert.Single(_server.Records).DataJson);
    }

    [Fact]
    public async Task Document_lock_held_by_one_workstation_is_refused_to_another_until_released()
    {
        var first = (await WorkstationAsync(OperationMode.LocalWithSync)).GetRequiredService<ISyncService>();
        var second = (await WorkstationAsync(OperationMode.LocalWithSync)).GetRequiredService<ISyncService>();
        var documentId = Guid.NewGuid();

        Assert.True((await first.AcquireDocumentLockAsync(documentId)).Success);
        var refused = await second.AcquireDocumentLockAsync(documentId);
        Assert.False(refused.Success);
        // The refusal carries the lock already held, whose workstation id is the first
        // workstation's.
        Assert.Equal(first.Options.WorkstationId, refused.ExistingLock?.WorkstationId);

        // Once released, the same document can be locked by the other workstation.
        await first.ReleaseDocumentLockAsync(documentId);
        Assert.True((await second.AcquireDocumentLockAsync(documentId)).Success);
    }

    [Fact]
    public async Task With_server_stopped_connectivity_is_down_and_records_stay_pending()
    {
        var sp = await WorkstationAsync(OperationMode.LocalWithSync);
        var sync = sp.GetRequiredService<ISyncService>();
        Assert.True(await sync.CheckConnectivityAsync());
        var entityId = Guid.NewGuid();
        await sync.EnqueueChangeAsync(entityId, "Batch", "Create");

        // Disposing the stub mid-test makes the server unreachable.
        await _server.DisposeAsync();

        // The failed check sets IsServerReachable to false. SyncNowAsync then fails, but unlike
        // the checksum case the record stays Pending with no retry recorded, and the pending count
        // is unchanged.
        Assert.False(await sync.CheckConnectivityAsync());
        Assert.False(sync.IsServerReachable);
        var result = await sync.SyncNowAsync();
        Assert.False(result.Success);
        Assert.Equal(SyncStatus.Pending, (await RecordAsync(sp, entityId)).SyncStatus);
        Assert.Equal(1, sync.PendingSyncCount);
    }
}
