using RenreLin.Shared.Enums;

namespace RenreLin.Shared.DTOs;

/// <summary>
/// Request zum Hochladen eines Sync-Records bzw. Antwort beim Abruf von Sync-Records vom Server.
/// </summary>
public record SyncRecordDto
{
    public Guid Id { get; init; }
    public Guid EntityId { get; init; }
    /// <summary>
    /// EntityType and ChangeType hold the string values from SharedConstants.EntityTypes and
    /// SharedConstants.ChangeTypes.
    /// </summary>
    public string EntityType { get; init; } = string.Empty;
    public string ChangeType { get; init; } = string.Empty;
    public int SyncStatus { get; init; }
    public Guid WorkstationId { get; init; }
    public string? DataJson { get; init; }
    public DateTime CreatedAt { get; init; }
}
