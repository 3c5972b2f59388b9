/*
 * Records carried between client and server for taking and releasing a document lock, each naming
 * the document and the asking workstation, and for registering a workstation.
 */
namespace RenreLin.Shared.DTOs;

public record AcquireLockRequest
{
    public Guid DocumentId { get; init; }
    public Guid WorkstationId { get; init; }
    /// <summary>
    /// Stays 30 when the sender leaves it unset.
    /// </summary>
    public int DurationMinutes { get; init; } = 30;
}

public record AcquireLockResponse
{
    public Guid? LockId { get; init; }
    public DateTime? LockExpiry { get; init; }
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public DocumentLockDto? ExistingLock { get; init; }
}

public record ReleaseLockRequest
{
    public Guid DocumentId { get; init; }
    public Guid WorkstationId { get; init; }
}

public record RegisterWorkstationRequest
{
    public string Name { get; init; } = string.Empty;
    public string MachineId { get; init; } = string.Empty;
    public string? IpAddress { get; init; }
    public string ApiKey { get; init; } = string.Empty;
}
