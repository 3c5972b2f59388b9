/*
 * Carries a snapshot of sync state with each status-change event: operation mode, server
 * reachability, pending record count, whether a cycle is running, and an optional last error and
 * time.
 */
using RenreLin.Shared.Enums;

namespace RenreLin.Sync.Models;

public class SyncStatusChangedEventArgs : EventArgs
{
    public OperationMode Mode { get; init; }
    public bool IsServerReachable { get; init; }
    public int PendingCount { get; init; }
    public bool IsSyncing { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastSyncTime { get; init; }
}
