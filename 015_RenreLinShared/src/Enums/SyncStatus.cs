namespace RenreLin.Shared.Enums;

/// <summary>
/// Synchronisationsstatus eines Datensatzes.
/// </summary>
public enum SyncStatus
{
    Pending = 0,
    Uploading = 1,
    Synced = 2,
    Failed = 3,
    Conflict = 4,
    /// <summary>
    /// Syncing shares value 1 with Uploading, so the two are indistinguishable at run time.
    /// </summary>
    Syncing = Uploading
}
