using RenreLin.Shared;
using RenreLin.Shared.DTOs;
using RenreLin.Shared.Enums;
using RenreLin.Sync.Models;

namespace RenreLin.Sync.Interfaces;

/// <summary>
/// Contract for the workstation side of synchronization. It extends IDisposable, so whoever creates
/// an instance must dispose it.
/// </summary>
public interface ISyncService : IDisposable
{
    /// <summary>
    /// These properties describe current state. StatusChanged reports the same values as a snapshot
    /// each time it is raised.
    /// </summary>
    OperationMode CurrentMode { get; }
    bool IsServerReachable { get; }
    int PendingSyncCount { get; }
    bool IsSyncing { get; }
    /// <summary>
    /// SyncOptions carries ServerBaseUrl and ApiKey, which ServerApiClient reads when it is
    /// constructed.
    /// </summary>
    SyncOptions Options { get; }

    /// <summary>
    /// Connect to target mode and initialize workstation sessions
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Enqueue a local mutation to be synchronized with the central server
    /// </summary>
    Task EnqueueChangeAsync(Guid entityId, string entityType, string changeType, string? dataJson = null, CancellationToken ct = default);

    /// <summary>
    /// Perform an immediate synchronization cycle if connected and reachable
    /// </summary>
    Task<SyncResult> SyncNowAsync(CancellationToken ct = default);

    /// <summary>
    /// Run background worker cycle
    /// </summary>
    Task StartBackgroundSyncAsync(CancellationToken ct = default);

    /// <summary>
    /// Stop background synchronization worker
    /// </summary>
    Task StopBackgroundSyncAsync();

    /// <summary>
    /// Health check on the server endpoint
    /// </summary>
    Task<bool> CheckConnectivityAsync(CancellationToken ct = default);

    /// <summary>
    /// Obtain document edit lock
    /// </summary>
    Task<AcquireLockResponse> AcquireDocumentLockAsync(Guid documentId, int durationMinutes = 30, CancellationToken ct = default);

    /// <summary>
    /// Release document edit lock
    /// </summary>
    Task ReleaseDocumentLockAsync(Guid documentId, CancellationToken ct = default);

    /// <summary>
    /// The args carry Mode, IsServerReachable, PendingCount and IsSyncing, which mirror the
    /// properties above. They also carry LastError and LastSyncTime, which have no matching
    /// property.
    /// </summary>
    event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;
}
