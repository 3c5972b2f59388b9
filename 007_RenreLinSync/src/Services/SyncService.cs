/*
 * Keeps a local queue of entity changes in the database and pushes it to the central server
 * through ServerApiClient; in Standalone mode most operations return early without contacting the
 * server. EnqueueChangeAsync writes Pending SyncRecords. SyncNowAsync, guarded by a one-slot
 * semaphore, loads up to 50 due records, uploads page files first, sends the rest as one batch and
 * marks each record Synced, Conflict or Failed. InitializeAsync checks reachability, counts
 * pending work and starts a 30-second sync loop and a 60-second heartbeat loop. PendingSyncCount,
 * IsServerReachable and IsSyncing form the shared state reported through StatusChanged.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RenreLin.Domain.Interfaces;
using RenreLin.Shared;
using RenreLin.Shared.DTOs;
using RenreLin.Shared.Enums;
using RenreLin.Sync.Interfaces;
using RenreLin.Sync.Models;

namespace RenreLin.Sync.Services;

public class SyncService : ISyncService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ServerApiClient _apiClient;
    private readonly IFileStorage _fileStorage;
    private readonly ILogger<SyncService> _logger;
    /// <summary>
    /// One slot, so only one sync cycle runs at a time, whether it was started by the background
    /// loop or by a direct call.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    
    /// <summary>
    /// A single token source serves both background loops, so cancelling it stops both.
    /// </summary>
    private CancellationTokenSource? _bgSyncCts;
    private Task? _bgSyncTask;
    private Task? _heartbeatTask;

    public OperationMode CurrentMode => Options.Mode;
    public bool IsServerReachable { get; private set; }
    /// <summary>
    /// Incremented locally on enqueue and overwritten by RefreshPendingCountAsync with the database
    /// count of Pending records plus Failed records with fewer than 10 retries.
    /// </summary>
    public int PendingSyncCount { get; private set; }
    public bool IsSyncing { get; private set; }
    public SyncOptions Options { get; }

    public event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;

    public SyncService(
        IServiceProvider serviceProvider,
        ServerApiClient apiClient,
        IFileStorage fileStorage,
        SyncOptions options,
        ILogger<SyncService>? logger = null)
    {
        _serviceProvider = serviceProvider;
        _apiClient = apiClient;
        _fileStorage = fileStorage;
        Options = options;
        _logger = logger ?? NullLogger<SyncService>.Instance;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (Options.Mode == OperationMode.Standalone)
        {
            return;
        }

        await CheckConnectivityAsync(ct);
        // The count must be loaded before the loops start, because the sync loop reads
        // PendingSyncCount to decide whether to sync; left at zero it would only run health checks
        // until something was enqueued.
        await RefreshPendingCountAsync(ct);
        await StartBackgroundSyncAsync(ct);
    }

    public async Task<bool> CheckConnectivityAsync(CancellationToken ct = default)
    {
        if (Options.Mode == OperationMode.Standalone)
        {
            IsServerReachable = false;
            return false;
        }

        var wasReachable = IsServerReachable;
        IsServerReachable = await _apiClient.CheckHealthAsync(ct);

        // StatusChanged fires only when reachability flips, e.g. true to false, not on every
        // check.
        if (wasReachable != IsServerReachable)
        {
            NotifyStatusChanged();
        }

        return IsServerReachable;
    }

    public async Task EnqueueChangeAsync(Guid entityId, string entityType, string changeType, string? dataJson = null, CancellationToken ct = default)
    {
        if (Options.Mode == OperationMode.Standalone)
        {
            return;
        }

        try
        {
            // Each call gets its own scope and AppDbContext, so calls from the background loops
            // and from callers never share one context.
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Persistence.AppDbContext>();

            var record = new Domain.Entities.SyncRecord
            {
                Id = Guid.NewGuid(),
                EntityId = entityId,
                EntityType = entityType,
                ChangeType = changeType,
                SyncStatus = SyncStatus.Pending,
                WorkstationId = Options.WorkstationId,
                DataJson = dataJson,
                CreatedAt = DateTime.UtcNow
            };

            await db.SyncRecords.AddAsync(record, ct);
            // If saving throws, the error is only logged and the count is not incremented, so the
            // caller is not told that the change was not queued.
            await db.SaveChangesAsync(ct);

            PendingSyncCount++;
            NotifyStatusChanged();
            _logger.LogInformation("Enqueued sync record for {EntityType} {EntityId} ({ChangeType})", entityType, entityId, changeType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue sync record for {EntityType} {EntityId}", entityType, entityId);
        }
    }

    public async Task<SyncResult> SyncNowAsync(CancellationToken ct = default)
    {
        if (Options.Mode == OperationMode.Standalone)
        {
            return new SyncResult { Success = true, ProcessedCount = 0 };
        }

        // Waits at most 100 ms; while another cycle holds the lock this call returns a failure
        // result instead of queueing behind it.
        if (!await _syncLock.WaitAsync(100, ct))
        {
            return new SyncResult { Success = false, ErrorMessage = "Sync is already in progress." };
        }

        // This is set only after the lock is taken, and the finally block resets it and releases
        // the lock on every exit, including the early unreachable return.
        IsSyncing = true;
        NotifyStatusChanged();

        try
        {
            // 0. Check connectivity first
            var isReachable = await CheckConnectivityAsync(ct);
            if (!isReachable)
            {
                return new SyncResult { Success = false, ErrorMessage = "Central server is currently unreachable." };
            }

            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Persistence.AppDbContext>();

            // Oldest first, at most 50 per cycle. Failed records are retried until RetryCount
            // reaches 10; after that they drop out of this query and out of the pending count.
            // Records in Conflict status are never selected here.
            var pendingRecords = await db.SyncRecords
                .Where(r => r.SyncStatus == SyncStatus.Pending || (r.SyncStatus == SyncStatus.Failed && r.RetryCount < 10))
                .OrderBy(r => r.CreatedAt)
                .Take(50)
                .ToListAsync(ct);

            if (pendingRecords.Count == 0)
            {
                await RefreshPendingCountAsync(ct);
                return new SyncResult { Success = true, ProcessedCount = 0 };
            }

            int processedCount = 0;
            int failedCount = 0;
            var dtos = new List<SyncRecordDto>();

            // Pre-sync step: Upload Page files if needed
            foreach (var record in pendingRecords)
            {
                record.LastAttemptAt = DateTime.UtcNow;
                // Syncing marks records still awaiting a verdict, so the later loops can tell them
                // apart from records already failed, synced or in conflict.
                record.SyncStatus = SyncStatus.Syncing;

                // Only page creates and updates upload a file first; a missing page row or a
                // missing file on disk sends the record without an upload.
                if (record.EntityType == "Page" && (record.ChangeType == "Create" || record.ChangeType == "Update"))
                {
                    var page = await db.Pages.FindAsync(new object[] { record.EntityId }, ct);
                    if (page != null)
                    {
                        var localPath = page.ProcessedFilePath ?? page.OriginalFilePath;
                        if (System.IO.File.Exists(localPath))
                        {
                            var uploadResponse = await _apiClient.UploadFileAsync(localPath, localPath, page.Id, "Page", page.FileHash, ct);
                            // A failed upload marks the record Failed and leaves it out of the
                            // batch, so its change is not sent this cycle.
                            if (uploadResponse == null || !uploadResponse.Success)
                            {
                                record.RetryCount++;
                                record.LastError = uploadResponse?.ErrorMessage ?? "File upload failed";
                                record.SyncStatus = SyncStatus.Failed;
                                failedCount++;
                                continue;
                            }
                        }
                    }
                }

                dtos.Add(new SyncRecordDto
                {
                    Id = record.Id,
                    EntityId = record.EntityId,
                    EntityType = record.EntityType,
                    ChangeType = record.ChangeType,
                    SyncStatus = (int)record.SyncStatus,
                    WorkstationId = record.WorkstationId,
                    DataJson = record.DataJson,
                    CreatedAt = record.CreatedAt
                });
            }

            // If every upload failed, no batch is sent, but those failures are still saved below.
            if (dtos.Count > 0)
            {
                var syncRequest = new SyncRequest
                {
                    WorkstationId = Options.WorkstationId,
                    Records = dtos
                };

                var response = await _apiClient.SyncBatchAsync(syncRequest, ct);
                if (response != null && response.Success)
                {
                    // Mark successful records
                    var syncedIds = response.ProcessedRecords.Select(p => p.Id).ToHashSet();
                    foreach (var record in pendingRecords.Where(r => syncedIds.Contains(r.Id)))
                    {
                        record.SyncStatus = SyncStatus.Synced;
                        record.SyncedAt = DateTime.UtcNow;
                        record.LastError = null;
                        processedCount++;
                    }

                    // Handle conflicts
                    if (response.Conflicts.Count > 0)
                    {
                        var conflictIds = response.Conflicts.Select(c => c.EntityId).ToHashSet();
                        // Conflicts are matched by EntityId, so every loaded record for that
                        // entity becomes Conflict, including one just marked Synced. Conflict
                        // records are not picked up by later cycles.
                        foreach (var record in pendingRecords.Where(r => conflictIds.Contains(r.EntityId)))
                        {
                            record.SyncStatus = SyncStatus.Conflict;
                            record.LastError = "Conflict detected on server.";
                        }
                    }

                    // Records the server neither processed nor flagged as conflicts
                    foreach (var record in pendingRecords.Where(r => r.SyncStatus == SyncStatus.Syncing))
                    {
                        record.RetryCount++;
                        record.LastError = "Record not processed by server.";
                        record.SyncStatus = SyncStatus.Failed;
                        failedCount++;
                    }
                }
                else
                {
                    // When the whole request fails, every record still Syncing gets a retry
                    // increment and the server's or client's error message.
                    foreach (var record in pendingRecords.Where(r => r.SyncStatus == SyncStatus.Syncing))
                    {
                        record.RetryCount++;
                        record.LastError = response?.ErrorMessage ?? "Sync request failed";
                        record.SyncStatus = SyncStatus.Failed;
                        failedCount++;
                    }
                }
            }

            // One save commits every status change from this cycle; the pending count is then
            // reloaded from the database.
            await db.SaveChangesAsync(ct);
            await RefreshPendingCountAsync(ct);

            // Conflicts do not make Success false. For example, with 50 records loaded, 45 synced,
            // 2 in conflict and 3 unprocessed, the result is Success false, ProcessedCount 45,
            // FailedCount 3 and ConflictCount 2.
            return new SyncResult
            {
                Success = failedCount == 0,
                ProcessedCount = processedCount,
                FailedCount = failedCount,
                ConflictCount = pendingRecords.Count(r => r.SyncStatus == SyncStatus.Conflict)
            };
        }
        catch (Exception ex)
        {
            // No save runs on this path, so in-memory status changes are discarded with the scope
            // and the rows keep their previous status.
            _logger.LogError(ex, "Error occurred during sync cycle");
            return new SyncResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        finally
        {
            IsSyncing = false;
            _syncLock.Release();
            NotifyStatusChanged();
        }
    }

    public Task StartBackgroundSyncAsync(CancellationToken ct = default)
    {
        if (Options.Mode == OperationMode.Standalone)
        {
            return Task.CompletedTask;
        }

        // The caller's token is not linked to this source; the loops stop only through
        // StopBackgroundSyncAsync or Dispose.
        _bgSyncCts = new CancellationTokenSource();
        var token = _bgSyncCts.Token;

        _bgSyncTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first background sync runs 30 seconds after
                    // start; cancellation during the delay throws and ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(30), token);
                    
                    if (PendingSyncCount > 0)
                    {
                        // If a manual cycle is already running, this returns quickly because of
                        // the 100 ms lock wait, and the loop tries again on its next pass.
                        await SyncNowAsync(token);
                    }
                    else
                    {
                        // Periodic idle health check
                        await CheckConnectivityAsync(token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop continues after the next delay.
                    _logger.LogWarning("Background sync error: {Message}", ex.Message);
                }
            }
        }, token);

        // Heartbeat cycle
        _heartbeatTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(60), token);
                    // No heartbeat is sent while the workstation id is the empty Guid.
                    if (Options.WorkstationId != Guid.Empty)
                    {
                        await _apiClient.SendHeartbeatAsync(Options.WorkstationId, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Heartbeat error: {Message}", ex.Message);
                }
            }
        }, token);

        // The method returns at once; both loops keep running on the thread pool.
        return Task.CompletedTask;
    }

    public async Task StopBackgroundSyncAsync()
    {
        if (_bgSyncCts != null)
        {
            // The source is cancelled first and both loops are awaited, so they have exited before
            // the source is disposed.
            _bgSyncCts.Cancel();
            try
            {
                if (_bgSyncTask != null) await _bgSyncTask;
                if (_heartbeatTask != null) await _heartbeatTask;
            }
            catch (OperationCanceledException) { }
            finally
            {
                _bgSyncCts.Dispose();
                _bgSyncCts = null;
            }
        }
    }

    public async Task<AcquireLockResponse> AcquireDocumentLockAsync(Guid documentId, int durationMinutes = 30, CancellationToken ct = default)
    {
        if (Options.Mode == OperationMode.Standalone)
        {
            // Stand-alone mode has no concurrent locks, return success dummy
            return new AcquireLockResponse { Success = true, LockId = Guid.NewGuid(), LockExpiry = DateTime.UtcNow.AddMinutes(durationMinutes) };
        }

        var request = new AcquireLockRequest
        {
            DocumentId = documentId,
            WorkstationId = Options.WorkstationId,
            DurationMinutes = durationMinutes
        };

        var response = await _apiClient.AcquireLockAsync(request, ct);
        // The client returns null only when a success body deserializes to null; this turns that
        // case into a failure response.
        return response ?? new AcquireLockResponse { Success = false, ErrorMessage = "Failed to communicate with lock service." };
    }

    public async Task ReleaseDocumentLockAsync(Guid documentId, CancellationToken ct = default)
    {
        if (Options.Mode == OperationMode.Standalone)
            return;

        var request = new ReleaseLockRequest
        {
            DocumentId = documentId,
            WorkstationId = Options.WorkstationId
        };

        // The client swallows all errors, so this returns normally even when the release did not
        // reach the server.
        await _apiClient.ReleaseLockAsync(request, ct);
    }

    private async Task RefreshPendingCountAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Persistence.AppDbContext>();
            // This uses the same filter as the SyncNowAsync query, so the count matches the
            // records a cycle can pick up; on failure the previous value is kept.
            PendingSyncCount = await db.SyncRecords
                .CountAsync(r => r.SyncStatus == SyncStatus.Pending || (r.SyncStatus == SyncStatus.Failed && r.RetryCount < 10), ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to refresh pending sync count: {Message}", ex.Message);
        }
    }

    private void NotifyStatusChanged()
    {
        // Handlers run synchronously on the calling thread, which may be a background loop thread.
        StatusChanged?.Invoke(this, new SyncStatusChangedEventArgs
        {
            Mode = Options.Mode,
            IsServerReachable = IsServerReachable,
            PendingCount = PendingSyncCount,
            IsSyncing = IsSyncing
        });
    }

    public void Dispose()
    {
        _syncLock.Dispose();
        // This cancels the loops but does not wait for them to finish; StopBackgroundSyncAsync is
        // the path that awaits them.
        _bgSyncCts?.Cancel();
        _bgSyncCts?.Dispose();
        GC.SuppressFinalize(this);
    }
}
