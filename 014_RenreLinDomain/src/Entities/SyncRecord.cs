/*
 * Queues one change for synchronization: EntityType, EntityId and ChangeType name what changed,
 * DataJson carries its payload, and RetryCount, LastError and LastAttemptAt track attempts until
 * SyncedAt is set.
 */
using RenreLin.Domain.Common;
using RenreLin.Shared.Enums;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Tracks individual sync operations between local and cloud
/// </summary>
public class SyncRecord : BaseEntity
{
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string ChangeType { get; set; } = string.Empty;
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public Guid WorkstationId { get; set; }
    public string? DataJson { get; set; }
    public int RetryCount { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public DateTime? SyncedAt { get; set; }
}
