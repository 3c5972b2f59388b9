/*
 * Defines the sync exchange: a workstation sends its records under its id, and the reply lists
 * processed records, per-entity conflicts with server and client versions, and an optional error.
 */
namespace RenreLin.Shared.DTOs;

public record SyncRequest
{
    public Guid WorkstationId { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null, when the records are not set.
    /// </summary>
    public List<SyncRecordDto> Records { get; init; } = new();
}

public record SyncResponse
{
    public bool Success { get; init; }
    public List<SyncRecordDto> ProcessedRecords { get; init; } = new();
    public List<ConflictInfo> Conflicts { get; init; } = new();
    public string? ErrorMessage { get; init; }
}

public record ConflictInfo
{
    public Guid EntityId { get; init; }
    public string EntityType { get; init; } = string.Empty;
    public string ConflictReason { get; init; } = string.Empty;
    public long ServerVersion { get; init; }
    public long ClientVersion { get; init; }
}
