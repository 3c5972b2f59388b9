namespace RenreLin.Shared.DTOs;

/// <summary>
/// DTO for document locking information.
/// </summary>
public record DocumentLockDto
{
    /// <summary>
    /// Gets the unique lock identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the document identifier.
    /// </summary>
    public Guid DocumentId { get; init; }

    /// <summary>
    /// Gets the workstation identifier that holds the lock.
    /// </summary>
    public Guid WorkstationId { get; init; }

    /// <summary>
    /// Gets the user who owns the lock.
    /// </summary>
    public string LockOwner { get; init; } = string.Empty;

    /// <summary>
    /// Gets the time when the lock was acquired.
    /// </summary>
    public DateTime LockTime { get; init; }

    /// <summary>
    /// Gets the lock expiry time.
    /// </summary>
    public DateTime LockExpiry { get; init; }
}
