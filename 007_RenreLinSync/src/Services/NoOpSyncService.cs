/*
 * Stands in as ISyncService when no server is used. Every property and method returns a fixed
 * success, zero or false result without any I/O, so callers can follow the same code path as in
 * synced mode. Options falls back to a LocalOnly instance when none is given, and lock requests
 * are granted locally.
 */
using RenreLin.Shared;
using RenreLin.Shared.Enums;
using RenreLin.Sync.Interfaces;
using RenreLin.Sync.Models;

namespace RenreLin.Sync.Services;

/// <summary>
/// No-operation sync service for LocalOnly mode.
/// All sync operations are no-ops since there's no server connection.
/// </summary>
public class NoOpSyncService : ISyncService, IDisposable
{
    public NoOpSyncService(SyncOptions? options = null)
    {
        // A null argument yields a new options object with Mode set to LocalOnly, so Options is
        // never null.
        Options = options ?? new SyncOptions { Mode = OperationMode.LocalOnly };
    }

    public OperationMode CurrentMode => OperationMode.LocalOnly;
    public bool IsServerReachable => false;
    public int PendingSyncCount => 0;
    public bool IsSyncing => false;
    public SyncOptions Options { get; }

#pragma warning disable CS0067
    public event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;
#pragma warning restore CS0067

    public Task InitializeAsync(CancellationToken ct = default)
        => Task.CompletedTask;

    public Task EnqueueChangeAsync(Guid entityId, string entityType, string changeType, string? dataJson = null, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Reports success with every count at zero, so callers never take a failure or conflict branch
    /// here.
    /// </summary>
    public Task<SyncResult> SyncNowAsync(CancellationToken ct = default)
        => Task.FromResult(new SyncResult { Success = true, ProcessedCount = 0, FailedCount = 0, ConflictCount = 0 });

    public Task StartBackgroundSyncAsync(CancellationToken ct = default)
        => Task.CompletedTask;

    public Task StopBackgroundSyncAsync()
        => Task.CompletedTask;

    public Task<bool> CheckConnectivityAsync(CancellationToken ct = default)
        => Task.FromResult(false);

    /// <summary>
    /// The documentId is not looked at. Each call returns a new LockId and an expiry
    /// durationMinutes after the current UTC time, e.g. 30 minutes from now by default.
    /// </summary>
    public Task<RenreLin.Shared.DTOs.AcquireLockResponse> AcquireDocumentLockAsync(
        Guid documentId,
        int durationMinutes = 30,
        CancellationToken ct = default)
    {
        // LocalOnly: always succeed (no conflicts in single-user mode)
        return Task.FromResult(new RenreLin.Shared.DTOs.AcquireLockResponse
        {
            Success = true,
            LockId = Guid.NewGuid(),
            LockExpiry = DateTime.UtcNow.AddMinutes(durationMinutes)
        });
    }

    public Task ReleaseDocumentLockAsync(
        Guid documentId,
        CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is held, so disposal only suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
