namespace RenreLin.Shared.DTOs;

/// <summary>
/// DTO for workstation data transfer between client and server.
/// </summary>
public record WorkstationDto
{
    /// <summary>
    /// Gets the unique workstation identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the workstation name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the machine identifier.
    /// </summary>
    public string MachineId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the IP address.
    /// </summary>
    public string? IpAddress { get; init; }

    /// <summary>
    /// Gets the last heartbeat time.
    /// </summary>
    public DateTime LastHeartbeat { get; init; }

    /// <summary>
    /// Gets a value indicating whether the workstation is online.
    /// </summary>
    public bool IsOnline { get; init; }
}
